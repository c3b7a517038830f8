/*
 * Builds a service provider holding one line-count cache for the file named by the first argument.
 * It reads the cache twice, then forces every cache registered with the shared control service to
 * rebuild, and reads once more.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Common.Caching;

var services = new ServiceCollection()
    .AddSingleton<ICacheControlService, CacheControlService>()
    .AddSingleton(provider => new LineCountCache(args[0], provider.GetRequiredService<ICacheControlService>()))
    .BuildServiceProvider();
var cache = services.GetRequiredService<LineCountCache>();

Print("first read");
Print("second read");
services.GetRequiredService<ICacheControlService>().ForceUpdate(services);
Print("after ForceUpdate");

// Lines is evaluated before LastUpdateDateTime in the interpolation, so the printed build time
// belongs to the read on the same line.
void Print(string label) => Console.WriteLine($"{label}: {cache.Lines} lines, built {cache.LastUpdateDateTime:O}");

/// <summary>
/// Caches the line count of one file.
/// </summary>
class LineCountCache(string path, ICacheControlService cacheControl) : CacheContainer<string>(cacheControl) {
    public string Lines {
        get {
            bool needsUpdate = false;
            var now = DateTime.Now;
            return ValidateUpdateGetCache(ref needsUpdate, ref now, () => {
                Console.WriteLine($"counting the lines of {path}");
                return File.ReadLines(path).Count().ToString();
            });
        }
    }
}
