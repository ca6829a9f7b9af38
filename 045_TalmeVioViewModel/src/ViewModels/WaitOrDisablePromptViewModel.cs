/*
 * Backs a prompt that names a model and offers three choices: wait for the models, disable and
 * wait for them, or disable the workbook. Each command stores its choice in Result and then closes
 * the view with CloseView(true). ModelNotAvailableText places ModelName into a localized message.
 */
using System.Windows.Input;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.ViewModels
{
    public class WaitOrDisablePromptViewModel : ViewModelBase
    {
        /// <summary>
        /// OK and Cancel are hidden, so a choice is made only through the three commands.
        /// </summary>
        public WaitOrDisablePromptViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            IsOkVisible = false;
            IsCancelVisible = false;
            WaitForModels = new RelayCommand(_ => OnWaitForModels());
            DisableAndWaitForModels = new RelayCommand(_ => OnDisableAndWaitForModels());
            DisableWorkbook = new RelayCommand(_ => OnDisableWorkbook());
        }
        public enum WaitOrDisableResult
        {
            WaitForModels,
            DisableAndWaitForModels,
            DisableWorkbook,
        }

        public ICommand WaitForModels { get; }
        public ICommand DisableAndWaitForModels { get; }
        public ICommand DisableWorkbook { get; }
        /// <summary>
        /// Stays DisableWorkbook unless one of the commands runs.
        /// </summary>
        public WaitOrDisableResult Result { get; private set; } = WaitOrDisableResult.DisableWorkbook;

        private string _modelName;
        /// <summary>
        /// ModelNotAvailableText is derived from this value, so a change to it is raised as well.
        /// </summary>
        public string ModelName 
        { 
            get { return _modelName; } 
            set 
            { 
                if (_modelName!= value)
                {
                    _modelName = value;
                    OnPropertyChanged(nameof(ModelName));
                    OnPropertyChanged(nameof(ModelNotAvailableText));
                }
            }
        }

        /// <summary>
        /// Formats the DataSourceNotAvailable resource text with the model name as its argument.
        /// </summary>
        public string ModelNotAvailableText 
        { 
            get
            {
                return string.Format(TextResources.GetString("DataSourceNotAvailable"), _modelName);
            }
        }

        private void OnWaitForModels()
        {
            SetResultAndClose(WaitOrDisableResult.WaitForModels);
        }

        private void OnDisableAndWaitForModels()
        {
            SetResultAndClose(WaitOrDisableResult.DisableAndWaitForModels);
        }

        private void OnDisableWorkbook()
        {
            SetResultAndClose(WaitOrDisableResult.DisableWorkbook);
        }

        /// <summary>
        /// Result is set before CloseView, so it is already in place when the view closes.
        /// </summary>
        private void SetResultAndClose(WaitOrDisableResult result)
        {
            Result = result;
            CloseView(true);
        }
    }
}
