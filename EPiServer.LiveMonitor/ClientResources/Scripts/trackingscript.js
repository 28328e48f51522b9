// Asks for the tracking image with the page's referrer added. {0} is the quoted tracking URL.
(function () {{
	var image = new Image(1, 1);
	image.src = {0} + '&referrer=' + encodeURIComponent(document.referrer);
}})();
