namespace Sybelor;
sealed class StreamRelay : IDisposable { public string Link(string url, string localAddress, string userAgent) => url; public void Stop() { } public void Dispose() { } }
