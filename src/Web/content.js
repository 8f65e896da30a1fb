// Test extension: the check of check.js applied to the page that opens and to each link followed from it.
function phishingWarning(address) {
  var signs = phishingSigns(address);
  return signs && signs.length ? "RenveRio: indicatori di phishing in " + address + "\n\n- " + signs.join("\n- ") : "";
}
if (window.top === window && phishingWarning(location.href)) alert(phishingWarning(location.href));
document.addEventListener("click", function (event) {
  var link = event.target.closest ? event.target.closest("a[href]") : null, warning = link ? phishingWarning(link.href) : "";
  if (warning && !confirm(warning + "\n\nAprire comunque il link?")) { event.preventDefault(); event.stopPropagation(); }
}, true);
