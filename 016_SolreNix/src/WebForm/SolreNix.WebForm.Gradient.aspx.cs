namespace SolreNix.WebForm
{
    using System;
    using System.Drawing;
    using Newtonsoft.Json;
    using TalmeVio.Json;
    using TalmeVio.Model;
    using TalmeVio.View;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Page for generating image of gradient colors
    /// </summary>
    public partial class Gradient : Page
    {
        /// <summary>
        /// Handle the page's Load event
        /// </summary>
        /// <param name="sender">the sending control</param>
        /// <param name="e">the event arguments</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Prepare the response for client side caching
            Response.Expires = -10000;
            // Expires is in minutes, so a negative value dates the response in the past, and the
            // client refetches on every request.
            Response.CacheControl = "no-cache";
            Response.ContentType = "image/png";

            // w and h are required, and int.Parse throws when either is missing or not numeric.
            int nWidth = int.Parse(Request.QueryString["w"]);
            int nHeight = int.Parse(Request.QueryString["h"]);

            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.Converters.Add(new DoubleVariableConverter());

            using (var gradientBitmap = ColorGenerator.DrawGradient(JsonConvert.DeserializeObject<ColorGradient>(Request.QueryString["grad"], jsonSerializerSettings), new Size(nWidth, nHeight)))
            {
                this.WriteImageToStream(gradientBitmap);
            }
        }

        /// <summary>
        /// Bitmap.Save needs a seekable stream for PNG, so the image is built in memory and then
        /// copied to the response stream.
        /// </summary>
        private void WriteImageToStream(System.Drawing.Bitmap bmp)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.WriteTo(Response.OutputStream);
            }
        }
    }
}
