// Stand-in for the vending machine's control board (UCB). Not product code: it plays the board on
// the far side of a pseudo-terminal pair made by socat, so the kiosk's serial device class (VEUCB)
// talks to it as it would to the board. It speaks the wire format of
// 001_DeviceServiceDevices/src/UCBCommands.cs (request + CR, reply + ETX) and answers every command
// from the state it keeps in Board.cs.
//
// Run:   socat pty,raw,echo=0,link=/tmp/x/ucb pty,raw,echo=0,link=/tmp/x/sim &
//        dotnet run --project stubs/UCBSimulator -- /tmp/x/sim      (the kiosk gets UCB_PORT=/tmp/x/ucb)
// Test inputs, one a line on standard input (each answered "OK" or "ERR ..."):
//   coin <cents> | bill <cents> | card <cents> | door open|close | temp <°F>|none | health <OK|DOOR|FAIL|DISABLED>
//   motion <ENABLED|DISABLED> | price <sel> <cents> | display <text> (no text: normal display) | state | quit
// It ends when its standard input closes (quit or end of input).
using System.Text;
using UCBSimulator;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: UCBSimulator <pty path>");
    return 2;
}

var board = new Board();
var path = args[0];

var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
var output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);

var serial = new Thread(() =>
{
    var line = new StringBuilder();
    var buffer = new byte[1024];
    int count;
    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
    {
        foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
        {
            if (c == '\r')
            {
                var reply = Encoding.ASCII.GetBytes(board.Handle(line.ToString()) + "\u0003");
                line.Clear();
                output.Write(reply, 0, reply.Length);
                output.Flush();
            }
            else if (c != '\n')
                line.Append(c);
        }
    }
    Environment.Exit(1);
}) { IsBackground = true };
serial.Start();

Console.WriteLine("READY");
string? text;
while ((text = Console.ReadLine()) != null)
{
    if (text.Trim() == "quit")
        return 0;
    Console.WriteLine(board.Input(text.Trim()));
}
// Standard input closed: whoever drove the board is gone.
return 0;
