// Stand-ins for the outside servers of two dashboard widgets:
//   GET /r/{subreddit}/hot/.rss   a subreddit's RSS feed (reddit widget and its warm-up), the posts of
//                                 data/reddit.json for any subreddit
//   GET /stocks/search?q=&exchange=            the stock quote service's symbol search (india-stock
//   GET /stocks/quotes?symbols=A,B&exchange=   widget, setting Stocks:BaseUrl = <stand-ins>/stocks),
//                                 from data/stocks.json
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

static class DashboardFeeds
{
    record Post(string Title, string Author);
    record Stock(string Symbol, string Name, string Exchange, decimal Price, decimal PreviousClose);

    static T Load<T>(string file) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", file)), JsonSerializerOptions.Web)!;

    public static void MapDashboardFeeds(this WebApplication app)
    {
        var posts = Load<List<Post>>("reddit.json");
        var stocks = Load<List<Stock>>("stocks.json");

        app.MapGet("/r/{sub}/hot/.rss", (string sub, HttpRequest req) =>
        {
            var root = $"{req.Scheme}://{req.Host}/r/{sub}";
            var rss = new XElement("rss", new XAttribute("version", "2.0"), new XElement("channel",
                new XElement("title", "r/" + sub), new XElement("link", root),
                posts.Select((p, i) => new XElement("item",
                    new XElement("title", p.Title), new XElement("link", $"{root}/comments/{i + 1}/"),
                    new XElement("author", p.Author),
                    new XElement("pubDate", DateTime.UtcNow.AddHours(-i).ToString("R", CultureInfo.InvariantCulture))))));
            return Results.Text(rss.ToString(), "application/rss+xml");
        });

        bool OnExchange(Stock s, string? exchange) =>
            string.IsNullOrEmpty(exchange) || exchange.Equals("all", StringComparison.OrdinalIgnoreCase) || s.Exchange.Equals(exchange, StringComparison.OrdinalIgnoreCase);

        app.MapGet("/stocks/search", (string? q, string? exchange) => Results.Ok(stocks
            .Where(s => OnExchange(s, exchange) && (s.Symbol + " " + s.Name).Contains(q ?? "", StringComparison.OrdinalIgnoreCase))
            .Select(s => new { s.Symbol, s.Name, s.Exchange })));

        // Quotes of the known symbols, in the order asked; unknown symbols are left out.
        app.MapGet("/stocks/quotes", (string? symbols, string? exchange) => Results.Ok((symbols ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(sym => stocks.FirstOrDefault(s => OnExchange(s, exchange) && s.Symbol.Equals(sym, StringComparison.OrdinalIgnoreCase)))
            .OfType<Stock>()
            .Select(s => new
            {
                s.Symbol, s.Name, s.Exchange, s.Price, Change = s.Price - s.PreviousClose,
                ChangePercent = Math.Round((s.Price - s.PreviousClose) * 100 / s.PreviousClose, 2),
            })));
    }
}
