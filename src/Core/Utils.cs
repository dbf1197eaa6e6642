using System.IO;

namespace GaldaLin.TouchApp.Viewer.Utils
{
	public interface IFileSystemAdapter
	{
		bool FileExists (string path);
		Stream OpenRead (string path);
		Stream OpenWrite (string path);
	}

	public class DefaultFileSystemAdapter : IFileSystemAdapter
	{
		public static IFileSystemAdapter Instance { get; } = new DefaultFileSystemAdapter ();

		public bool FileExists (string path)
		{
			return File.Exists (path);
		}

		public Stream OpenRead (string path)
		{
			return File.OpenRead (path);
		}

		/// <summary>
		/// Replaces the whole file, so a shorter write leaves none of the old bytes behind.
		/// </summary>
		public Stream OpenWrite (string path)
		{
			return File.Create (path);
		}
	}

	public interface IAnalytics
	{
		/// <summary>
		/// Null when the app has no tracking id; nothing is sent then.
		/// </summary>
		string TrackerId { get; }
		void SendScreenView (string screenName);
		void SendEvent (string category, string action, string label);
		void SendError (string description, bool fatal = false);
		void SetTenant (int tenantId);
	}
}
