// Connects to a station, writes one parameter, reads real data and one station's history, and
// prints each reply. Run: dotnet run --project example -- [ip] [port]
using System;
using System.Threading;
using valraDex;

string ip = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 9000;
TcpLink link = new TcpLink(ip, port);
if (!SpinWait.SpinUntil(() => link.tcpState, 3000))
{
    Console.WriteLine("not connected");
    return 1;
}
AutoResetEvent replied = new AutoResetEvent(false);
link.ProcessEvent += reply => { Console.WriteLine(reply); replied.Set(); };
link.WriteData("WaterLevel", "12.5");
replied.WaitOne(3000);
link.ReadData((int)Data_Type.RealData);
replied.WaitOne(3000);
link.ReadData((int)Data_Type.HistoryData, 1, "2026-12-01 00:00", "2026-12-02 00:00");
replied.WaitOne(3000);
link.Disconnect();
return 0;
