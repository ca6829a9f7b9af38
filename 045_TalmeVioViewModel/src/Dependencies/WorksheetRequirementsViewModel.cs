/*
 * Builds the lists of objects a worksheet depends on, for an editing dialog. Setting Worksheet
 * makes its RequiredObjects the object under edit. It then rebuilds two lists of
 * RequiredObjectViewModel: SheetObjects holds one entry per object embedded in the worksheet,
 * created with the flag true, and RequiredObjects holds one entry per stored Guid, created with
 * false. AllObjects chains the two lists. Captions come from an ICaptionProvider resolved through
 * the service provider. AcceptEdit removes the Guid of each unchecked entry from the stored list
 * and then accepts the base edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.Dependencies
{
    public class WorksheetRequirementsViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Only the Worksheet setter writes this field, and that setter also rebuilds both lists.
        /// </summary>
        private Model.Worksheet _worksheet;
        private List<RequiredObjectViewModel> _requiredObjects;
        private List<RequiredObjectViewModel> _sheetObjects;

        public WorksheetRequirementsViewModel(ApplicationContext ctx,  Model.Worksheet worksheet) : base(ctx)
        {
            Worksheet = worksheet;
        }

        public Model.Worksheet Worksheet
        {
            get 
            { 
                return _worksheet; 
            }
            set 
            { 
                // Assigning the same worksheet does nothing. Any other value must not be null,
                // because its RequiredObjects is read at once.
                if (Worksheet != value)
                {
                    _worksheet = value;
                    EditingObject = Worksheet.RequiredObjects;
                    PopuateRequirementCollections();
                    // A null property name reports that every property changed, so WorksheetName,
                    // IsManual and both lists are read again.
                    OnPropertyChanged(null);
                }
            }
        }

        /// <summary>
        /// Makes new view models on each call, so check marks held by earlier entries are lost.
        /// Example: 3 embedded objects and 2 stored Guids give SheetObjects of 3, RequiredObjects
        /// of 2 and AllObjects of 5.
        /// </summary>
        public void PopuateRequirementCollections()
        {
            SheetObjects = Worksheet.EmbeddedObjects.Select(g => new RequiredObjectViewModel(Context,  GetCaption(g), g.Guid, true)).ToList();
            RequiredObjects = Worksheet.RequiredObjects.Objects.Select(g => new RequiredObjectViewModel(Context, GetCaption(g), g, false)).ToList();
            }

        public string WorksheetName
        {
            get
            {
                return Worksheet?.Name;
            }
        }

        public bool IsManual
        {
            get
            {
                // Comparing with true turns a missing worksheet or missing RequiredObjects into
                // false.
                return Worksheet?.RequiredObjects?.IsManual == true;
            }
            set
            {
                // With no worksheet the value is not stored. With a worksheet, its RequiredObjects
                // must exist.
                if(IsManual != value && Worksheet != null)
                {
                    Worksheet.RequiredObjects.IsManual = value;
                    OnPropertyChanged();
                }
            }
        }

        public override void AcceptEdit()
        {
            // Entries from both lists are checked. Checked entries leave the stored list as it is,
            // and nothing is added here.
            foreach( RequiredObjectViewModel rov in AllObjects)
            {
                if(!rov.IsChecked)
                {
                    Worksheet.RequiredObjects.Objects.Remove(rov.Guid);
                }
            }
            base.AcceptEdit();
        }

        private string GetCaption(Guid guid)
        {
            // Searches every worksheet in the workbook, not only this one, and takes the first
            // embedded object with a matching Guid. A Guid with no match gets an empty caption.
            var obj = Workbook.Worksheets.SelectMany(ws => ws.EmbeddedObjects, (ws, eo) => new { ws, eo }).Where(a => a.eo.Guid == guid).Select(a=> a.eo).FirstOrDefault();
            if (obj != null)
            {
                return GetCaption(obj);
            }
            return "";
        }

        private string GetCaption(Model.IEmbeddedObject obj)
        {
            // The provider is looked up again on each call.
            var captionProvider = TalmeVio.ServiceProvider.Current.GetInstance<ICaptionProvider>();

            return captionProvider.GetCaption(obj);
        }

        public List<RequiredObjectViewModel> RequiredObjects
        {
            get
            {
                return _requiredObjects;
            }
            set
            {
                if(RequiredObjects != value)
                {
                    _requiredObjects = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(AllObjects));
                }
            }
        }

        public List<RequiredObjectViewModel> SheetObjects
        {
            get
            {
                return _sheetObjects;
            }
            set
            {
                if (SheetObjects != value)
                {
                    _sheetObjects = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(AllObjects));
                }
            }
        }

        public IEnumerable<RequiredObjectViewModel> AllObjects
        {
            get
            {
                // The concatenation is lazy, so it reads the current lists when it is enumerated.
                // Both lists must be set first, as they are once a worksheet is assigned.
                return SheetObjects.Concat(RequiredObjects);
            }
        }
    }
}
