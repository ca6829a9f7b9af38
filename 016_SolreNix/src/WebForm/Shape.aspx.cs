/*
 * Serves a shape as a PNG image. Page_Load sets up the renderer from the query string and sets the
 * PNG content type. The Render override then replaces normal page markup with the bitmap's PNG
 * bytes, and relies on Page_Load having run first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.UI;
using TalmeVio.Web.Mvc.View;
using ShapeImageRenderer = TalmeVio.Web.Mvc.View.ShapeImageRenderer;

namespace SolreNix.WebForm
{
	public partial class Shape : Page
	{
		private ShapeImageRenderer _shapeRenderer;

		protected void Page_Load(object sender, EventArgs e)
		{
			_shapeRenderer = new ShapeImageRenderer();
			_shapeRenderer.ConfigureFromQuery(Request.QueryString);
			Response.ContentType = "image/png";
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The bitmap is disposed once its bytes are written.
			using (Bitmap bmp = _shapeRenderer.Render())
			{
				WriteImageToStream(bmp);
			}
		}
		
		private void WriteImageToStream(Bitmap bmp)
		{
			// The PNG is encoded into a memory buffer first and then copied to the response in one
			// write.
			using (MemoryStream stream = new MemoryStream())
			{
				bmp.Save(stream, ImageFormat.Png);
				stream.WriteTo(Response.OutputStream);
			}
		}
	}
}
