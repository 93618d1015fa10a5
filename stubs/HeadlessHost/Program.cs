// The headless host's console program: it starts the app on the stand-in platform, shows the
// window as text and runs each typed command (see HeadlessPlatform.Help).
using System;
using HeadlessHost;

using var platform = HeadlessPlatform.Start(NortaNor.MauiProgram.CreateMauiApp, Console.Out);
Console.WriteLine(HeadlessPlatform.Help);
Console.Write(platform.Screen());
string line;
while (!platform.IsClosed && (line = Console.ReadLine()) != null)
{
    Console.Write(platform.Execute(line));
}
