/*
 * Builds one PredfinedTemplate per PredefinedTypes value except None and keeps the one picked.
 * Each template is captioned with the localised string for its type. Changing the pick raises
 * PropertyChanged only when the new value differs from the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TalmeVio.Model.BusinessTableTemplate;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Lists the predefined business table templates to pick one from; the first is picked at the
    /// start.
    /// </summary>
    public class BusinessTableTemplatePickerViewModel : ViewModelBase
    {
        private PredfinedTemplate _selectedTemplate;

        public BusinessTableTemplatePickerViewModel(ApplicationContext ctx) : base(ctx)
        {
            // The resource key is made from the enum member's name, so a member X looks up
            // "BusinessTableTemplateTypes_X". The list follows Enum.GetValues order, which is the
            // order of the underlying values.
            Templates = System.Enum.GetValues(typeof(PredefinedTypes)).Cast<PredefinedTypes>()
                .Where(t => t != PredefinedTypes.None)
                .Select(t => new PredfinedTemplate(ctx, t, GetString($"BusinessTableTemplateTypes_{t}")))
                .ToList();
            // This sets the field rather than the property, so no change is raised during
            // construction. It stays null if None is the only type.
            _selectedTemplate = Templates.FirstOrDefault();
        }

        public List<PredfinedTemplate> Templates { get; private set; }

        public PredfinedTemplate SelectedTemplate
        {
            get { return _selectedTemplate; }
            set
            {
                if (_selectedTemplate != value) {
                    _selectedTemplate = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
