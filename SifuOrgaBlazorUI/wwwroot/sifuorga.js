// Opens the certificates' HTML (which carries its own print button) in a new window.
window.sifuDruckeFenster = function (html) {
    var w = window.open("", "_blank");
    if (!w) return;
    w.document.open();
    w.document.write(html);
    w.document.close();
};
