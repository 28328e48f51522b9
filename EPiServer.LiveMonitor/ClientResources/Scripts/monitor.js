// The monitor screen: the content tree from traceHub with the visitors pushed by visitorTrackerHub,
// the statistics, the transfers and the highways. Its settings come from the view (window.liveMonitor).
(function ($, settings) {
	var trace = $.connection.traceHub.server;
	var language = settings.language, animation = settings.animation;
	var visitorsData = { OnlineVisitors: [], HistoryVisitors: [] };
	var names = {};
	var $screen = $("#livemonitor");

	function query(extra) {
		return $.extend({
			ContentId: settings.monitoringTarget,
			LanguageId: language,
			PreloadedLevel: 3,
			SpecificChildContentIdList: settings.nodeIds ? settings.nodeIds.split(",") : null
		}, extra);
	}

	function call(method, extra) {
		return trace[method](query(extra)).then(function (json) { return JSON.parse(json); });
	}

	// A node: its name, its visitors, and its children, loaded now or when first opened.
	function nodeItem(content) {
		names[content.ContentId] = content.Name;
		var $item = $("<li>").attr("data-id", content.ContentId);
		var $name = $("<span class='name'>").text(content.Name);
		$item.append($name, "<span class='visitors'></span>");
		if (content.HasChildren) {
			var $children = $("<ul>").appendTo($item);
			$item.addClass(content.Children ? "open" : "closed");
			$.each(content.Children || [], function (i, child) {
				if (child) {
					$children.append(nodeItem(child));
				}
			});
			$name.on("click", function () {
				if ($item.hasClass("closed") && !$children.children().length) {
					call("getChildContents", { ParentId: content.ContentId }).then(function (children) {
						$.each(children, function (i, child) {
							$children.append(nodeItem(child));
						});
						showVisitors();
					});
				}
				$item.toggleClass("open closed");
			});
		}
		return $item;
	}

	function visitorItem(visitor, history) {
		var bag = visitor.PropertyBag || {};
		return $("<span class='visitor'>").toggleClass("history", history)
			.text("#" + visitor.Number + " " + (bag.location || "") + " (" + (bag.channel || "") + ")");
	}

	// Puts each visitor of the chosen language on its node; a node whose visitors changed is animated.
	function showVisitors() {
		var lists = {};
		$.each([["OnlineVisitors", false], ["HistoryVisitors", true]], function (i, kind) {
			$.each(visitorsData[kind[0]] || [], function (j, visitor) {
				var content = visitor.Visit && visitor.Visit.CurrentContent;
				if (content && (content.LanguageId || "").toLowerCase() === language.toLowerCase()) {
					(lists[content.ContentId] = lists[content.ContentId] || []).push(visitorItem(visitor, kind[1]));
				}
			});
		});
		$("#tree li").each(function () {
			var $visitors = $(this).children(".visitors");
			var before = $visitors.text();
			$visitors.empty().append(lists[$(this).attr("data-id")] || []);
			if ($visitors.text() !== before) {
				var $item = $(this).addClass(animation);
				setTimeout(function () { $item.removeClass(animation); }, 1000);
			}
		});
	}

	function showFigures() {
		call("getCurrentStatistics").then(function (statistics) {
			$("#clients").text(statistics.ClientsPerHour);
			$("#hits").text(statistics.HitsPerHour);
		});
		showTransfers("getSiteHighways", $("#highways"));
		showTransfers("getSiteTransfers", $("#transfers"));
	}

	// A list of moves between nodes, by node name, with their counts.
	function showTransfers(method, $list) {
		call(method).then(function (transfers) {
			$list.empty().append($.map(transfers, function (transfer) {
				return $("<li>").text((names[transfer.SourceId] || transfer.SourceId) + " \u2192 " +
					(names[transfer.TargetId] || transfer.TargetId) + " (" + transfer.Count + ")");
			}));
		});
	}

	function load() {
		call("getPreloadedContent").then(function (root) {
			$("#tree").empty().append(root ? nodeItem(root) : []);
			return call("getVisitorsData");
		}).then(function (data) {
			visitorsData = data;
			showVisitors();
			showFigures();
		});
	}

	function fillOptions($select, options, selected) {
		$select.append($.map(options, function (option) {
			return $("<option>").val(option.val || option).text(option.text || option);
		})).val(selected);
	}

	function setTheme(theme) {
		$.each(settings.themes, function (i, t) { $screen.removeClass(t.val); });
		$screen.addClass(theme);
	}

	fillOptions($("#language"), settings.languages, language);
	fillOptions($("#theme"), settings.themes, settings.theme);
	fillOptions($("#animation"), settings.animations, animation);
	setTheme(settings.theme);
	$("#language").on("change", function () { language = this.value; load(); });
	$("#theme").on("change", function () { setTheme(this.value); });
	$("#animation").on("change", function () { animation = this.value; });
	$("#settings-button").on("click", function () { $("#settings").prop("hidden", !$("#settings").prop("hidden")); });
	$("#fullscreen-button").on("click", function () {
		if (document.fullscreenElement) {
			document.exitFullscreen();
		} else {
			document.documentElement.requestFullscreen();
		}
	});

	// The push handler must be in place before the connection starts.
	$.connection.visitorTrackerHub.client.broadcastVisitorsData = function (json) {
		visitorsData = JSON.parse(json);
		showVisitors();
	};
	$.connection.hub.url = settings.signalrUrl;
	$.connection.hub.start({ transport: ["serverSentEvents", "longPolling"] }).done(function () {
		load();
		setInterval(showFigures, 15000);
	});
}(jQuery, window.liveMonitor));
