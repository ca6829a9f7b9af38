/*
 * Finds extension factories in an Extensions folder under an install path and manages their
 * lifetime for the host. AssemblyLoader's overrides supply that folder and create, tag with a Guid
 * and start each type marked with ExtensionFactoryAttribute. ExtensionController then asks each
 * factory for a workbook extension and a UI extension and keeps the non-null ones. New workbooks
 * go to every workbook extension, MenuItems flattens the UI extensions' menus, and Dispose ends
 * every factory.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using TalmeVio.Extensions;
using TalmeVio.Extensions.UI;
using TalmeVio.Extensions.Loading;

namespace TalmeVio.Excel.Extensions
{
	internal class AssemblyLoader : AssemblyLoaderBase
	{
		private string _installPath;
		public List<Tuple<IExtensionFactory, Guid>> InstalledExtensions { get; private set; }

		public AssemblyLoader(string strInstallPath)
		{
			InstalledExtensions = new List<Tuple<IExtensionFactory, Guid>>();
			_installPath = strInstallPath;

			// _installPath is assigned before this call because GetExtensionsDirectory reads it,
			// and loading runs inside the constructor.
			LoadExtensionAssemblies();
		}

		protected override void OnBeginLoading()
		{
			base.OnBeginLoading();
			// Each loading pass starts from a fresh list, replacing the one created in the
			// constructor.
			InstalledExtensions = new List<Tuple<IExtensionFactory, Guid>>();
		}

		protected override DirectoryInfo GetExtensionsDirectory()
		{
			// Plain concatenation with a backslash, so C:\App gives C:\App\Extensions.
			return new DirectoryInfo(_installPath + @"\Extensions");
		}

		protected override void HandleTypeAttribute(Type type, System.Attribute attribute)
		{
			if (attribute is ExtensionFactoryAttribute)
			{
				var extensionFactory = (IExtensionFactory)Activator.CreateInstance(type);

				// Stays Guid.Empty when the type has no GuidAttribute; if several are found, the
				// last one wins.
				var guid = Guid.Empty;
				foreach (var a in type.GetCustomAttributes(true))
				{
					if (a is GuidAttribute)
					{
						guid = new Guid(((GuidAttribute)a).Value);
					}
				}

				InstalledExtensions.Add(Tuple.Create(extensionFactory, guid));
				// The factory is recorded before it starts, so Dispose later calls ApplicationEnd
				// on it.
				extensionFactory.ApplicationStart();
			}
		}

		/// <summary>
		/// Exceptions passed here are ignored.
		/// </summary>
		protected override void HandleLoadException(Exception ex)
		{
		}
	}

    public class ExtensionController : IDisposable
    {
        AssemblyLoader _assemblyLoader;
        List<IWorkbookExtension> _workbookExtensions;
        List<IUIExtension> _uiExtensions;

        public IEnumerable<MenuItem> MenuItems
        {
            get
            {
                if (null == _uiExtensions)
                    yield break;

                foreach (var extension in _uiExtensions)
                {
                    var items = extension.GetMenuItems();
                    // A UI extension that returns null adds no items instead of failing the
                    // enumeration.
                    if (items != null)
                    {
                        foreach (var item in items)
                            yield return item;
                    }
                }
            }
        }

        public ExtensionController(string strInstallPath)
        {
            _assemblyLoader = new AssemblyLoader(strInstallPath);

            _workbookExtensions = new List<IWorkbookExtension>();
            _uiExtensions = new List<IUIExtension>();

            // Find all Extension Factory Implementations that just loaded...
            foreach (var pair in _assemblyLoader.InstalledExtensions)
            {
                var extensionFactory = pair.Item1;

                // A factory may supply either kind of extension, both or neither; null results are
                // skipped.
                var workbookExtension = extensionFactory.CreateWorkbookExtension();
                if (workbookExtension != null)
                {
                    _workbookExtensions.Add(workbookExtension);
                }

                var uiExtension = extensionFactory.CreateUIExtension();
                if (uiExtension != null)
                {
                    _uiExtensions.Add(uiExtension);
                }
            }
        }

        public void NewWorkbook(IWorkbook book)
        {
            foreach (var extension in _workbookExtensions)
            {
                extension.Initialise((TalmeVio.Extensions.IWorkbook)book);
            }
        }

        public string GetDebugInfo()
        {
            var sb = new StringBuilder();

            sb.AppendLine("Loaded Extensions:");

            if (_assemblyLoader != null && _assemblyLoader.InstalledExtensions != null)
            {
                sb.AppendLine(_assemblyLoader.InstalledExtensions.Count.ToString() + " extensions loaded");
                foreach(var pair in _assemblyLoader.InstalledExtensions)
                {
                    sb.AppendLine(pair.Item1.GetDebugInfo());
                }
            }

            return sb.ToString();
        }

        public void Dispose()
        {
            if (_assemblyLoader != null && _assemblyLoader.InstalledExtensions != null)
            {
                foreach (var pair in _assemblyLoader.InstalledExtensions)
                {
                    pair.Item1.ApplicationEnd();
                }
                // Clearing the list stops a second Dispose from calling ApplicationEnd again.
                _assemblyLoader.InstalledExtensions.Clear();
            }
        }
    }
}
