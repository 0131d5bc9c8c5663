-- Sample data for the example page and the tests.
DROP TABLE IF EXISTS sales;
CREATE TABLE sales (region varchar(20), product varchar(20), day date, amount numeric(10,2), cost numeric(10,2));
INSERT INTO sales VALUES
    ('North', 'Apples', '2026-01-05', 120, 80),
    ('North', 'Pears', '2026-01-06', 95.5, 60),
    ('North', 'Plums', '2026-01-07', 60, 45),
    ('South', 'Apples', '2026-01-08', 150, 90),
    ('South', 'Pears', '2026-01-09', 80, 70),
    ('South', 'Plums', '2026-01-10', 110, 65),
    ('East', 'Apples', '2026-01-11', 70, 50),
    ('East', 'Pears', '2026-01-12', 130, 85),
    ('East', 'Plums', '2026-01-13', 40, 30),
    ('West', 'Apples', '2026-01-14', 90, 55),
    ('West', 'Pears', '2026-01-15', 105, 75),
    ('West', 'Plums', '2026-01-16', 85, 40);
GRANT SELECT ON sales TO chart;
