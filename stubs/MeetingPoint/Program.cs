// Plain stand-in for the meeting point that remote access pairs and connects through: run it and
// point the remote-access meeting point setting at the address it prints (127.0.0.1 only).
await using var relay = await MeetingPoint.MeetingPointRelay.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine(relay.Address);
await Task.Delay(Timeout.Infinite);
