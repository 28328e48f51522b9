/*
 * Read service behind the monitor views. It loads a content node and a bounded subtree of its
 * descendants, and passes statistics, transfer and visitor queries straight to their providers.
 * Each node the tree walks visit, whether returned in the tree or only preloaded, is also added to
 * or updated in the visitor tracker's monitoring model, so the model can hold nodes deeper than
 * the returned tree.
 */
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.LiveMonitor.Services.DataAccess;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.LiveMonitor.Services
{
	[ServiceConfiguration(ServiceType = typeof(ITraceService))]
	public class TraceService : ITraceService
	{
		/// <summary>
		/// Total depth, counted from the requested node, of nodes registered in the monitoring
		/// model. Returned levels count against it.
		/// </summary>
		private const int _preloadedDepth = 3;
		private ILiMoContentRepository _limoContentRepository;
		private IStatisticProcessing _statisticProcessing;
		private ITransferStatistics _transferStatistics;
		private readonly VisitorTracker _visitorTracker;

		public TraceService()
			: this(ServiceLocator.Current.GetInstance<ILiMoContentRepository>(),
				ServiceLocator.Current.GetInstance<IStatisticProcessing>(),
				ServiceLocator.Current.GetInstance<ITransferStatistics>(),
				ServiceLocator.Current.GetInstance<VisitorTracker>())
		{ }

		public TraceService(ILiMoContentRepository limoContentRepository, IStatisticProcessing statisticProcessing, ITransferStatistics transfersStatistics, VisitorTracker visitorTracker)
		{
			_limoContentRepository = limoContentRepository;
			_statisticProcessing = statisticProcessing;
			_transferStatistics = transfersStatistics;
			_visitorTracker = visitorTracker;
		}

		/// <summary>
		/// Null parameters throw, and an empty ContentId or an unknown node gives null. When
		/// specific child ids are given, the level is first replaced by the repository's
		/// GetMaxPreloadedLevel result for those ids, and then the filtered walk is used.
		/// </summary>
		public HierarchicalContent GetPreloadedContent(QueryParameters queryParameters)
		{
			Validator.ThrowIfNull("QueryParameters", queryParameters);
			if (string.IsNullOrEmpty(queryParameters.ContentId))
			{
				return null;
			}

			var node = _limoContentRepository.GetContent(queryParameters.ContentId, queryParameters.LanguageId);
			if (node == null)
			{
				return null;
			}

			var preloadedLevel = queryParameters.PreloadedLevel;
			var specificChildContentIds = queryParameters.SpecificChildContentIdList;
			if (specificChildContentIds != null && specificChildContentIds.Any())
			{
				preloadedLevel = _limoContentRepository.GetMaxPreloadedLevel(node.ContentId, specificChildContentIds,queryParameters.LanguageId, preloadedLevel);
				return GetSpecificHierarchicalContent(node.ContentId, node, specificChildContentIds, preloadedLevel, _preloadedDepth, queryParameters.LanguageId);
			}

			return GetHierarchicalContent(node, preloadedLevel, _preloadedDepth, queryParameters.LanguageId);
		}

		public IEnumerable<HierarchicalContent> GetChildContents(QueryParameters queryParameters)
		{
			Validator.ThrowIfNull("QueryParameters", queryParameters);
			if (string.IsNullOrEmpty(queryParameters.ParentId))
			{
				return Enumerable.Empty<HierarchicalContent>();
			}

			// Each child is returned one level deep with no preloading. Level 1 yields the node
			// and its HasChildren flag but no Children. The Select is deferred, so nodes enter the
			// monitoring model only when the result is enumerated.
			return _limoContentRepository.GetChildren(queryParameters.ParentId, queryParameters.LanguageId)
				.Select(c => GetHierarchicalContent(c, 1, 1, queryParameters.LanguageId));
		}

		public Statistics GetCurrentStatistics(QueryParameters queryParameters)
		{
			Validator.ThrowIfNull("QueryParameters", queryParameters);
			// Unlike the other queries, statistics require a language id.
			Validator.ThrowIfNull("LanguageId", queryParameters.LanguageId);

			return _statisticProcessing.GetStatistics(queryParameters.LanguageId);
		}

		public IEnumerable<Transfer> GetSiteTransfers(QueryParameters queryParameters)
		{
			Validator.ThrowIfNull("QueryParameters", queryParameters);
			return _transferStatistics.GetAllTransfers(queryParameters.LanguageId);
		}

		public IEnumerable<Transfer> GetSiteHighways(QueryParameters queryParameters)
		{
			Validator.ThrowIfNull("QueryParameters", queryParameters);
			return _transferStatistics.GetHighways(queryParameters.LanguageId);
		}

		public MonitoringViewModel GetVisitorsData(QueryParameters queryParameters)
		{
			Validator.ThrowIfNull("QueryParameters", queryParameters);
			return _visitorTracker.GetVisitors(queryParameters.LanguageId);
		}

		/// <summary>
		/// Same walk as GetHierarchicalContent, except that children come from GetSpecificChildren
		/// under the root id. With no specific ids it falls back to the plain walk.
		/// </summary>
		private HierarchicalContent GetSpecificHierarchicalContent(string rootContentId, Node parentContent, string[] specificChildIds,int preloadedLevel, int preloadedDepth, string languageId)
		{
			if(specificChildIds == null || !specificChildIds.Any()) {
				return GetHierarchicalContent(parentContent, preloadedLevel, preloadedDepth, languageId);
			}

			if (preloadedLevel <= 0)
			{
				return null;
			}

			_visitorTracker.MonitoringModel.AddOrUpdateNode(parentContent);

			var hierarchicalContent = new HierarchicalContent(parentContent);

			var contentId = parentContent.ContentId;

			var children = _limoContentRepository.GetSpecificChildren(rootContentId, contentId, specificChildIds, languageId);

			hierarchicalContent.HasChildren = children.Any();

			if (preloadedLevel > 1)
			{
				hierarchicalContent.Children = children.Select(c => GetSpecificHierarchicalContent(rootContentId, c, specificChildIds, preloadedLevel - 1, preloadedDepth - 1, languageId));
			}
			else if (preloadedDepth > 1)
			{
				foreach (var child in children)
				{
					PreloadContents(child, preloadedDepth - 1, languageId);
				}
			}
			return hierarchicalContent;
		}

		/// <summary>
		/// Worked example with level 2 and depth 3. The root is registered and builds Children at
		/// level 1, depth 2. Each child is registered, gets HasChildren, and preloads its own
		/// children at depth 1, which registers them without going further. Level 0 or less returns
		/// null.
		/// </summary>
		private HierarchicalContent GetHierarchicalContent(Node parentContent, int preloadedLevel, int preloadedDepth, string languageId)
		{
			if (preloadedLevel <= 0)
			{
				return null;
			}

			_visitorTracker.MonitoringModel.AddOrUpdateNode(parentContent);

			var hierarchicalContent = new HierarchicalContent(parentContent);

			var contentId = parentContent.ContentId;

			var children = _limoContentRepository.GetChildren(contentId, languageId);

			hierarchicalContent.HasChildren = children.Any();

			if (preloadedLevel > 1)
			{
				// Children is a deferred Select, so deeper nodes are built and registered only
				// when a caller enumerates it, and again each time it is enumerated.
				hierarchicalContent.Children = children.Select(c => GetHierarchicalContent(c, preloadedLevel - 1, preloadedDepth - 1, languageId));
			}
			else if (preloadedDepth > 1)
			{
				foreach (var child in children)
				{
					PreloadContents(child, preloadedDepth - 1, languageId);
				}
			}

			return hierarchicalContent;
		}

		/// <summary>
		/// Registers a node and, while depth is above 1, its descendants, without building any
		/// returned structure. Depth 1 registers only this node.
		/// </summary>
		private void PreloadContents(Node parentContent, int preloadedDepth, string languageId)
		{
			if (preloadedDepth <= 0)
			{
				return;
			}

			_visitorTracker.MonitoringModel.AddOrUpdateNode(parentContent);

			if (preloadedDepth > 1)
			{
				foreach (var child in _limoContentRepository.GetChildren(parentContent.ContentId, languageId))
				{
					PreloadContents(child, preloadedDepth - 1, languageId);
				}
			}
		}
	}
}
