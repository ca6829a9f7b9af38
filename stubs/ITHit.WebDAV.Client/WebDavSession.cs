// Stand-in for the IT Hit WebDAV client (ITHit.WebDAV.Client), which no registry serves. There is no WebDAV client
// here: opening any item throws WebDavException, as the client does when the server cannot be reached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ITHit.WebDAV.Client
{
	public enum ItemType { File = 0, Folder = 1 }

	public class PropertyName
	{
		public PropertyName(string name, string namespaceUri) { Name = name; NamespaceUri = namespaceUri; }
		public string Name { get; }
		public string NamespaceUri { get; }
	}

	public class Property
	{
		public PropertyName Name { get; set; }
		public string StringValue { get; set; }
	}

	public interface IHierarchyItem
	{
		string DisplayName { get; }
		Uri Href { get; }
		ItemType ItemType { get; }
		void Delete();
		IFolder GetParent();
		void MoveTo(IFolder destinationFolder, string destinationName, bool overwrite);
		void CopyTo(IFolder destinationFolder, string destinationName, bool deep, bool overwrite);
		Property[] GetPropertyValues(PropertyName[] names);
	}

	public interface IResource : IHierarchyItem
	{
		Stream GetReadStream();
		void Download(string filename);
		void Upload(string filename);
	}

	public interface IFolder : IHierarchyItem
	{
		IHierarchyItem[] GetChildren(bool recursively);
		IHierarchyItem GetItem(string name);
		IResource CreateResource(string name);
		IFolder CreateFolder(string name);
	}

	public class WebDavSession
	{
		public WebDavSession(string license) { }

		public IDictionary<string, string> CustomHeaders { get; } = new Dictionary<string, string>();
		public ICredentials Credentials { get; set; }
		public CookieContainer CookieContainer { get; } = new CookieContainer();

		public IFolder OpenFolder(string path) { throw Unreachable(path); }
		public IFolder OpenFolder(Uri path) { throw Unreachable(path.ToString()); }
		public IResource OpenResource(string path) { throw Unreachable(path); }
		public IResource OpenResource(Uri path) { throw Unreachable(path.ToString()); }
		public IHierarchyItem OpenItem(string path) { throw Unreachable(path); }
		public IHierarchyItem OpenItem(Uri path) { throw Unreachable(path.ToString()); }

		private static Exception Unreachable(string path)
		{
			return new Exceptions.WebDavException("The WebDAV server for " + path + " cannot be reached from this stand-in.",
				new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure));
		}
	}
}

namespace ITHit.WebDAV.Client.Exceptions
{
	public class WebDavException : Exception
	{
		public WebDavException(string message, Exception inner = null) : base(message, inner) { }
	}

	public class WebDavHttpException : WebDavException
	{
		public WebDavHttpException(string message) : base(message) { }
	}

	public class NotFoundException : WebDavHttpException
	{
		public NotFoundException(string message) : base(message) { }
	}

	public class ForbiddenException : WebDavHttpException
	{
		public ForbiddenException(string message) : base(message) { }
	}

	public class UnauthorizedException : WebDavHttpException
	{
		public UnauthorizedException(string message) : base(message) { }
	}
}

namespace ITHit.WebDAV.Client.Logger
{
	public enum LogLevel { ALL = 0, DEBUG = 1, INFO = 2, WARN = 3, ERROR = 4, FATAL = 5, OFF = 6 }

	public static class FileLogger
	{
		/// <summary>
		/// Setting Level or LogFile changes nothing here, since no code in this stub writes a log.
		/// The IT Hit client writes its log to LogFile at the chosen level.
		/// </summary>
		public static LogLevel Level { get; set; } = LogLevel.OFF;
		public static string LogFile { get; set; }
	}
}
