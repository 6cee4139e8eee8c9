// Starts the app on the stand-in phone: each argument NAME:SERIAL:TYPE:VERSION is a simulated board
// in range, each line of standard input a command (see README).
using System;
using System.Collections.Concurrent;
using System.Threading;
using MobileThinClient.Host;

var phone = new Phone(Console.Out);
phone.Start(args);
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        lines.Add(line);
    }
    lines.Add("quit");
}) { IsBackground = true }.Start();

while (!phone.Quit)
{
    string line;
    while (!lines.TryTake(out line))
    {
        phone.Pump(20);
    }
    phone.Do(line);
}
