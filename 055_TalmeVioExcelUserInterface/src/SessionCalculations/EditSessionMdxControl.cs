/*
 * Shows an MDX expression in a resizable multiline prompt, with bracketed unique names replaced by
 * member or level captions. Captions are looked up through the data engine and connection stored
 * by SetOlapContext, so that method must run before ShowMdxWithCaptions.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;

using System.Text.RegularExpressions;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Resources;
using TalmeVio.Data.Access;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Excel.UserInterface.SessionCalculations
{
    public class EditSessionMdxControl : UserControl
    {
        public EditSessionMdxControl()
        {
        }

        protected TalmeVio.Data.DataEngine _dataEngine;
        protected TalmeVio.Data.Connection _connection;
        public virtual void SetOlapContext(TalmeVio.Data.DataEngine dataEngine, TalmeVio.Data.Connection connection)
        {
            _dataEngine = dataEngine;
            _connection = connection;
        }

        protected void ShowMdxWithCaptions(string mdx)
        {
            try
            {
                // A chain of bracketed parts joined by ".", ".&" or "&" is one match, so
                // [Product].[Category].&[Bikes] is looked up whole.
                string presentationMdx = Regex.Replace(mdx, "\\[[^\\]]*\\]((\\.|\\.&|&)\\[[^\\]]*\\])*", ReplaceMdxUniqueName);

                using (PromptText prompt = new PromptText(TextResources.GetString("MDX")))
                {
                    prompt.Text = TextResources.GetString("ClientCalculationManager");
                    prompt.Multiline = true;
                    prompt.Result = presentationMdx.Replace("\n", "\r\n");
                    prompt.FormBorderStyle = FormBorderStyle.Sizable;
                    prompt.Height = 400;
                    prompt.ShowDialog();
                }
            }
            catch (Exception ex)
            {
               // Errors, including non-metadata ones thrown inside the replacement callback, are
               // shown to the user instead of propagating.
               MessageBox.Show(ex);
            }
        }

        private string ReplaceMdxUniqueName(Match match)
        {
            string caption = null;

            try
            {
                caption = _dataEngine.GetMemberProp(_connection, match.Value, "MEMBER_CAPTION");
            }
            catch (MetadataException)
            {
                //ignore exception when not member
            }

            // This runs even after a successful member lookup, so a level caption, when found,
            // wins.
            try
            {
                caption = _dataEngine.GetLevelProp(_connection, match.Value, "LEVEL_CAPTION");
            }
            catch (MetadataException)
            {
                //ignore exception when not level
            }

            // Names matching neither member nor level keep their original text; otherwise a
            // caption "Bikes" becomes "[Bikes]".
            if (caption == null)
            {
                return match.Value;
            }

            return "[" + caption + "]";
        }

        /// <summary>
        /// The base implementation does nothing; behaviour comes from overrides.
        /// </summary>
        public virtual void AddMdx(string mdx)
        {
        }
    }
}
