// Starts a stand-in by hand, to try the program against it:
//   dotnet run --project stubs -- feed FILE VERSION [NOTES]
using Sybelor.Stubs;

if (args.Length >= 3 && args[0] == "feed")
{
    using var feed = new UpdateFeed(args[1], args[2], args.Length > 3 ? args[3] : "");
    Console.WriteLine("SYBELOR_UPDATE_FEED=" + feed.FeedUrl);
    Console.WriteLine("Press Enter to stop.");
    Console.ReadLine();
    return 0;
}
Console.Error.WriteLine("usage: feed FILE VERSION [NOTES]");
return 2;
