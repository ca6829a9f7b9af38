/*
 * Edits the REST writeback settings that a connection stores as JSON text. The text is parsed once
 * on construction, falling back to default settings if it fails to parse or yields null. The Url
 * and RequiresOriginalValue edits change only this in-memory copy. AcceptEdit serialises the copy
 * back onto the connection, so the connection's text changes only at that point.
 */
using Newtonsoft.Json;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ViewModels.Writeback
{
    public class RestWritebackOptionsViewModel : ViewModelBase
    {
        TalmeVio.Data.Connection conn;
        RestWritebackSettings settings;

        public RestWritebackOptionsViewModel(ApplicationContext ctx, Connection conn) : base(ctx)
        {
            this.conn = conn;
            try {
                settings = JsonConvert.DeserializeObject<RestWritebackSettings>(conn.WritebackSetting) ?? new RestWritebackSettings();
            }
            catch {
                settings = new RestWritebackSettings();
            }
        }

        public string Url
        {
            get => settings.Url;
            set
            {
                if ( settings.Url != value ) {
                    settings.Url = value;
                    OnPropertyChanged(nameof(Url));
                }
            }
        }

        public bool RequiresOriginalValue
        {
            get => settings.RequiresOriginalValue;
            set
            {
                if ( settings.RequiresOriginalValue != value ) {
                    settings.RequiresOriginalValue = value;
                    OnPropertyChanged(nameof(RequiresOriginalValue));
                }
            }
        }

        public override void AcceptEdit()
        {
            // The settings are serialised before the base accept runs, so the connection already
            // holds the new JSON when it does.
            conn.WritebackSetting = JsonConvert.SerializeObject(settings);
            base.AcceptEdit();
        }
    }
}
