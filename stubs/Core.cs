// Stand-in for the CMS host: the content model (EPiServer.Core) that the add-on reads. Not the real host.
using System;
using System.Globalization;

namespace EPiServer.Core
{
	public abstract class ContentData
	{
	}

	public interface IContent
	{
		ContentReference ContentLink { get; }
		ContentReference ParentLink { get; }
		Guid ContentGuid { get; }
		string Name { get; }
	}

	public interface ILocalizable
	{
		CultureInfo Language { get; }
	}

	public interface IVersionable
	{
		bool IsPendingPublish { get; }
		VersionStatus Status { get; }
		DateTime? StartPublish { get; }
		DateTime? StopPublish { get; }
	}

	/// <summary>Content with a link, a language and a publish state, as the example site stores it.</summary>
	public abstract class BasicContent : ContentData, IContent, ILocalizable, IVersionable
	{
		public ContentReference ContentLink { get; set; }
		public ContentReference ParentLink { get; set; }
		public Guid ContentGuid { get; set; }
		public string Name { get; set; }
		public CultureInfo Language { get; set; }
		public bool IsPendingPublish { get; set; }
		public VersionStatus Status { get; set; }
		public DateTime? StartPublish { get; set; }
		public DateTime? StopPublish { get; set; }
		/// <summary>The URL segment the host renders the content under.</summary>
		public string UrlSegment { get; set; }
	}

	public class PageData : BasicContent
	{
	}

	public enum VersionStatus
	{
		NotCreated,
		CheckedOut,
		Published
	}

	/// <summary>Stricter statuses compare greater.</summary>
	public enum PagePublishedStatus
	{
		Ignore = 0,
		PublishedIgnoreStopDate = 1,
		PublishedIgnoreStopPublish = 1,
		Published = 2
	}

	public class ContentReference
	{
		public static readonly ContentReference WasteBasket = new ContentReference(2);

		public ContentReference(int id) : this(id, 0) { }

		public ContentReference(int id, int workId)
		{
			ID = id;
			WorkID = workId;
		}

		public int ID { get; private set; }
		public int WorkID { get; private set; }

		/// <summary>
		/// Accepts only "id" or "id_workId" in plain digits. Unlike the host's parser, any further
		/// part, such as a provider name, makes this return false.
		/// </summary>
		public static bool TryParse(string value, out ContentReference result)
		{
			result = null;
			if (string.IsNullOrEmpty(value))
			{
				return false;
			}
			var parts = value.Split('_');
			int id, workId = 0;
			if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out id) ||
				(parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId)) ||
				parts.Length > 2)
			{
				return false;
			}
			result = new ContentReference(id, workId);
			return true;
		}

		public static bool IsNullOrEmpty(ContentReference contentLink)
		{
			return contentLink == null || contentLink.ID == 0;
		}

		public ContentReference ToReferenceWithoutVersion()
		{
			return new ContentReference(ID);
		}

		public bool CompareToIgnoreWorkID(ContentReference other)
		{
			return other != null && other.ID == ID;
		}

		public override string ToString()
		{
			return WorkID == 0 ? ID.ToString(CultureInfo.InvariantCulture) : ID + "_" + WorkID;
		}

		/// <summary>
		/// Compares ID and WorkID only, since this stub has no provider name, which the host's
		/// ContentReference also compares.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as ContentReference;
			return other != null && other.ID == ID && other.WorkID == WorkID;
		}

		public override int GetHashCode()
		{
			return ID ^ (WorkID << 16);
		}

		public static bool operator ==(ContentReference a, ContentReference b)
		{
			return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
		}

		public static bool operator !=(ContentReference a, ContentReference b)
		{
			return !(a == b);
		}
	}

	public class ContentEventArgs : EventArgs
	{
		public ContentEventArgs(ContentReference contentLink)
		{
			ContentLink = contentLink;
		}

		public ContentReference ContentLink { get; private set; }
	}

	public class DeleteContentEventArgs : ContentEventArgs
	{
		public DeleteContentEventArgs(ContentReference contentLink) : base(contentLink) { }
	}

	public class PageEventArgs : ContentEventArgs
	{
		public PageEventArgs(ContentReference contentLink) : base(contentLink) { }
	}
}

namespace EPiServer.Commerce.Catalog.ContentTypes
{
	using EPiServer.Core;

	public class NodeContent : BasicContent { }

	public class ProductContent : BasicContent { }

	public class VariationContent : BasicContent { }
}
