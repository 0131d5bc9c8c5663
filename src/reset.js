// The reset button of the filter bar: empties its inputs and posts the page back.
function resetAESCfilter() {
    var inputs = document.querySelectorAll(".AESCFilter input[type=text], .AESCFilter select");
    for (var i = 0; i < inputs.length; i++) {
        inputs[i].value = "";
    }
    document.forms[0].submit();
}
