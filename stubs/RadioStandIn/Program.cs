// Stand-in for the FT-991A (see README): serves its CAT port on a pseudo-terminal linked at the path given
// (default /tmp/ft991a) and logs what it received and answered, until it is ended.
using RadioStandIn;

var radio = new StandInRadio(args.Length > 0 ? args[0] : "/tmp/ft991a") { OnLog = Console.WriteLine };
Console.WriteLine($"[FT-991A stand-in] CAT port at {radio.Path}");
Thread.Sleep(Timeout.Infinite);
