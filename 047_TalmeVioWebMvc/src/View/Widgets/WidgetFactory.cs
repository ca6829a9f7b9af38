/*
 * Keeps one process-wide registry mapping widget type ids to the extension that provides them;
 * extensions register through the single static instance, and callers look widgets up in the
 * Widgets dictionary.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Web.Extensions;

namespace TalmeVio.Web.Mvc.View.Widgets
{
    public class WidgetFactory
    {
        private static WidgetFactory _instance = new WidgetFactory();

        private WidgetFactory()
        {
            Widgets = new Dictionary<Guid, IWidgetExtension>();
        }

        public static WidgetFactory Instance
        {
            get { return _instance; }
        }

        public Dictionary<Guid, IWidgetExtension> Widgets { get; private set; }

        /// <summary>
        /// Register each widget type provided by the extension
        /// </summary>
        public void RegisterWidgets(IWidgetExtension extension)
        {
            // Dictionary.Add throws on a guid already present, so a repeated type id stops
            // registration part way and leaves the ids added before it in place.
            foreach (var guid in extension.GetWidgetTypes())
            {
                Widgets.Add(guid, extension);
            }
        }
    }
}
