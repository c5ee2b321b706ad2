using Xunit;
namespace IxnoVia.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Url() { Assert.Equal("https://addin.service.example/api/convert", BackendClient.ResolveConvertUrl()); }
    }
}
