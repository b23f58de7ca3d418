namespace HeadlinerLibrary.Tests;

public class PageTests
{
    [Fact]
    public void Root_serves_the_page_as_html()
    {
        using var h = new Harness();
        var answer = h.Http.GetAsync("/").Result;
        Assert.Equal("text/html", answer.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/api/plan", answer.Content.ReadAsStringAsync().Result);
    }
}
