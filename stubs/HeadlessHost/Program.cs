// The headless host's console program: it starts the app on the stand-in platform, shows the
// window as text whenever it changes and runs each typed command (see HeadlessPlatform.Help).
using System;
using System.Threading;
using HeadlessHost;

using var platform = HeadlessPlatform.Start(NortaNor.MauiProgram.CreateMauiApp, Console.Out);
Console.WriteLine(HeadlessPlatform.Help);
var shown = string.Empty;
void ShowIfChanged(string screen)
{
    lock (platform)
    {
        if (screen != shown)
        {
            Console.Write(screen);
            shown = screen;
        }
    }
}

ShowIfChanged(platform.Screen());
using var watch = new Timer(_ =>
{
    if (!platform.IsClosed)
        ShowIfChanged(platform.Screen());
}, null, 1000, 1000);
string line;
while (!platform.IsClosed && (line = Console.ReadLine()) != null)
{
    var result = platform.Execute(line);
    if (line.Trim().Length == 0 || line.Trim() == "show")
        lock (platform) Console.Write(shown = result);
    else
        ShowIfChanged(result);
}
