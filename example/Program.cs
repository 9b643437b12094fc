// A calling program's part: connect, send one strip, poll a few times, stop.
// Usage: HUB_URL=http://127.0.0.1:22224 dotnet run --project example -- <unique id> <version> <login name>
using System;
using System.Threading;
using vStripsComms;

if (args.Length < 3)
{
    Console.WriteLine("usage: <unique id> <version> <login name>");
    return 1;
}

var green = new ManualResetEventSlim();
var comms = new vStripsCommsHttp { UniqueId = args[0], ThisVersion = args[1], LoginName = args[2] };
comms.ConnectionColourChanged += (sender, e) =>
{
    Console.WriteLine("colour: " + comms.ConnectionColour);
    if (comms.ConnectionColour == ConnectionColour.Green)
        green.Set();
};
comms.vStripsMessageReceived += (message, e) => Console.WriteLine("received: " + message);
comms.ManifestReceivedEvent += manifest => Console.WriteLine("manifest: " + (manifest ?? "(no files)"));
// The manifest is served only while logged in and not yet joined, which this event marks.
comms.ManagementReadyEvent += ready =>
{
    if (ready)
        comms.RequestManifest();
};

comms.Start();
if (!green.Wait(TimeSpan.FromSeconds(30)))
{
    Console.WriteLine("no connection to the hub at " + Environment.GetEnvironmentVariable("HUB_URL"));
    comms.Stop();
    return 1;
}

// Wait a little for another controller's seat, so that the strip has someone to reach.
for (var i = 0; i < 10 && comms.ConnectionsStatus.Count == 0; i++)
{
    Thread.Sleep(1000);
    comms.DoPoll();
}

comms.SendStrip("TWR", "EXM" + args[2], "from " + args[2]);
for (var i = 0; i < 5; i++)
{
    Thread.Sleep(1000);
    comms.DoPoll();
}

comms.Stop();
Console.WriteLine("stopped");
return 0;
