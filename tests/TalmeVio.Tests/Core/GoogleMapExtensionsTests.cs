using Xunit;

namespace TalmeVio.Tests.Core
{
	public class GoogleMapExtensionsTests
	{
		[Fact]
		public void ApiKeyIsAddedToTheUrlAndNotUsedAsSigningSecret()
		{
			// An ordinary browser API key: 39 characters, so not valid base64.
			const string apiKey = "AIzaSyD-abcdefghijklmnopqrstuvwxyz01234";

			string url = GoogleMapExtensions.SignGoogleRequest(
				"https://maps.googleapis.com", "/maps/api/staticmap?center=0,0&size=100x100", apiKey);

			Assert.Equal("https://maps.googleapis.com/maps/api/staticmap?center=0,0&size=100x100&key=" + apiKey, url);
		}
	}
}
