using Autofac;
using PelviNix.UploaderCore;
using UploaderCore;
using Xunit;

namespace UploaderTests
{
    /// <summary>
    /// The settings window's calls into UploaderCore, through the RestHandler and property retriever
    /// that ApplicationConfiguration's container hands to the window.
    /// </summary>
    [Collection("Registry")]
    public class WindowCallsTests
    {
        private readonly StandInFixture fixture;
        private readonly RestHandler restHandler;
        private readonly IPropertyRetriever propertyRetriever;

        public WindowCallsTests(StandInFixture fixture)
        {
            this.fixture = fixture;
            // A container of its own, without the service registration, built again for each test
            // because xUnit creates a new instance of the class for every test.
            var container = new ApplicationConfiguration().GetConfigurationContainer();
            restHandler = container.Resolve<RestHandler>();
            propertyRetriever = container.Resolve<IPropertyRetriever>();
        }

        [Fact]
        public void VerifyAuthKeyNamesTheAccountOrGivesTheKeysError()
        {
            AuthKeyVerification known = restHandler.VerifyAuthKey(StandInFixture.KnownKey);
            Assert.True(known.Successful);
            Assert.Equal("Demo Clinic", known.Name);

            AuthKeyVerification unknown = restHandler.VerifyAuthKey("no-such-key");
            Assert.False(unknown.Successful);
            Assert.NotEmpty(unknown.Errors);

            // With nothing listening on this port the test expects an unsuccessful result rather
            // than an exception, and the finally block restores the base URL for the other tests.
            propertyRetriever.SetPelviNixString(Constants.CHD_BASE_URL, "http://127.0.0.1:" + StandInFixture.FreePort() + "/");
            try
            {
                Assert.False(restHandler.VerifyAuthKey(StandInFixture.KnownKey).Successful);
            }
            finally
            {
                propertyRetriever.SetPelviNixString(Constants.CHD_BASE_URL, fixture.BaseUrl);
            }
        }

        [Fact]
        public void ListsTheUploadTypesOfTheSavedKey()
        {
            propertyRetriever.SetPelviNixString(Constants.CHD_AUTH_KEY, StandInFixture.KnownKey);

            var types = restHandler.GetUploadTypes();

            Assert.Equal(new[] { "X-Ray", "Report" }, new[] { types[0].name, types[1].name });
        }

        [Fact]
        public void CheckForLatestVersionReadsTheVersionAndDownloadUrl()
        {
            VersionResponse version = restHandler.CheckForLatestVersion();

            Assert.Equal(0, Utils.CompareVersionStrings(Constants.CURRENT_VERSION, version.LatestVersion));
            Assert.Equal("https://downloads.example/uploader-setup.exe", version.DownloadURL);
        }
    }
}
