// The dashboard gadget: the embedded monitor in an iframe, from the component's settings.
define([
	"dojo/_base/declare",
	"dojo/dom-construct"
], function (declare, domConstruct) {
	return declare(null, {
		constructor: function (settings, node) {
			this.domNode = domConstruct.create("iframe", {
				"class": "livemonitor-embedded-container",
				src: settings.modulePath + "Monitor/Embedded?isToggleFullScreenButtonVisible=false&isAppSettingsButtonVisible=false",
				style: "border:none;height:600px;width:100%;"
			}, node);
		}
	});
});
