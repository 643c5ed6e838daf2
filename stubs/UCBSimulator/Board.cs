// Stand-in for the control board (UCB): the board's state and its answer to each command and test
// input. Money is in cents. Event codes are the board's (UCBEventTypes numbering).
using System.Globalization;
using System.Text;

namespace UCBSimulator;

public class Board
{
    private const string Firmware = "135";
    private const string MachineId = "SIM-UCB-01";
    private const string ClockFormat = "d/M/yyyy H:m";
    private const int MaxEvents = 100;

    // Event codes used here
    private const int DoorOpen = 2, DoorClosed = 3, CoinInTube = 6, CoinPayout = 8, CoinReject = 9, BillIn = 10,
        CardIn = 14, SelectionStart = 17, SelectionOk = 18, Escrow = 20, HealthOn = 33, HealthOff = 34, RemotePriceChange = 39;

    // Sell status codes (UCBMachineStatus)
    private const int Ok = 3, Locked = 5, NotAvailable = 6, InsufficientFunds = 7, ProgrammingMode = 8;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly object sync = new();
    private readonly List<string> names = new();
    private readonly Dictionary<string, string> settings = new();
    private readonly List<string> selections = new();
    private readonly Queue<string> events = new();
    private readonly Dictionary<string, int[]> sales = new();

    private int cash, cashless, maxCredit, cashIn, cashlessIn;
    private bool door, programming;
    private string temperature = "38", health = "OK", motion = "ENABLED", entry = "";
    private string? fixedDisplay;
    private TimeSpan clockOffset;
    private readonly List<(string Text, DateTime From, DateTime To)> messages = new();

    public Board()
    {
        for (int tray = 1; tray <= 2; tray++)
            for (int slot = 1; slot <= 10; slot++)
                selections.Add((tray * 100 + slot).ToString(Inv));

        Add("boot", "UCB-BOOT#0105");
        Add("asset", "12345678");
        Add("set.ddmmyyyy", "");
        Add("set.escrow", "0");
        Add("set.forceVend", "0");
        Add("set.DropHome", "0");
        Add("set.setSingleVend", "1");
        Add("set.Temperatura", "38");
        Add("selHealth.0", "");
        selections.ForEach(s => Add("set.motorCoupled." + s, "0"));
        selections.ForEach(s => Add("sel." + s, s.StartsWith('1') ? "125" : "150"));
        selections.ForEach(s => Add("ds." + s, "0"));
        for (int n = 0; n < 10; n++)
        {
            Add("td.disable." + n, "99,0,0,0");
            Add("td.enable." + n, "99,0,0,0");
        }
        for (int n = 0; n < 5; n++)
            Add("selLockout." + n, "");
    }

    private void Add(string name, string value)
    {
        names.Add(name);
        settings[name] = value;
    }

    private DateTime Now => DateTime.Now + clockOffset;

    private int Credit => cash + cashless;

    private int PriceOf(string sel) => int.Parse(settings["sel." + sel], Inv);

    private void Event(int code, int parameter)
    {
        events.Enqueue($"{code},{parameter},{Now:yyyyMMddHHmmss}");
        while (events.Count > MaxEvents)
            events.Dequeue();
    }

    /// <summary>
    /// One command line from the serial port; returns the reply body (ETX is added by the caller).
    /// </summary>
    public string Handle(string line)
    {
        lock (sync)
        {
            var eq = line.IndexOf('=');
            if (eq > 0 && !line.Substring(0, eq).Contains(' '))
                return Write(line.Substring(0, eq), line.Substring(eq + 1));

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var arg = parts.Length > 1 ? parts[1] : "";
            switch (parts.Length > 0 ? parts[0] : "")
            {
                case "REV":
                    return $"REV;{Firmware};{MachineId}";
                case "STATUS":
                    return $"STATUS;door={(door ? 1 : 0)};credit={Credit};temp={temperature};health={health};motion={motion};events={events.Count}";
                case "EVENTS":
                    var reply = "EVENTS" + string.Concat(events.Select(e => ";" + e));
                    events.Clear();
                    return reply;
                case "FUNDS":
                    return $"FUNDS;cash={cash};cashless={cashless}";
                case "KEY":
                    if (arg.Length > 0)
                        Press(arg);
                    return Display();
                case "SELL":
                    int? price = parts.Length > 2 && parts[2].StartsWith("PR&") ? int.Parse(parts[2].Substring(3), Inv) : null;
                    return $"SELL;{Sell(arg, price)};{Credit}";
                case "PRICE":
                    return selections.Contains(arg) ? $"PRICE;{arg};{PriceOf(arg)}" : "ERR";
                case "SELS":
                    return string.Concat(selections.Select(s => s + ";"));
                case "read":
                    return Read(arg);
                case "MAXCREDIT":
                    maxCredit = int.Parse(arg, Inv);
                    return "OK";
                case "ESCROW":
                    var returned = Credit;
                    if (returned > 0)
                        Event(Escrow, returned);
                    cash = cashless = 0;
                    return "ESCROW;" + returned;
                case "DEX":
                    return Dex();
                default:
                    return "ERR";
            }
        }
    }

    private string Read(string part)
    {
        var text = new StringBuilder("OK\r\n");
        foreach (var name in names.Where(n => n.Contains(part)))
            text.Append(name).Append(';').Append(name == "set.ddmmyyyy" ? Now.ToString(ClockFormat, Inv) : settings[name]).Append("\r\n");
        return text.ToString();
    }

    private string Write(string name, string value)
    {
        if (!settings.ContainsKey(name))
            return "ERR";
        if (name == "set.ddmmyyyy")
        {
            if (!DateTime.TryParseExact(value, new[] { "d/M/yy H:m", ClockFormat }, Inv, DateTimeStyles.None, out var clock))
                return "ERR";
            clockOffset = clock - DateTime.Now;
        }
        if (name.StartsWith("sel.") && !int.TryParse(value, NumberStyles.None, Inv, out _))
            return "ERR";
        settings[name] = value;
        return "OK";
    }

    /// <summary>
    /// A vend: the status code (UCBMachineStatus); credit is lowered on success.
    /// </summary>
    private int Sell(string sel, int? price)
    {
        if (programming)
            return ProgrammingMode;
        if (!selections.Contains(sel))
            return NotAvailable;
        if (IsLocked(sel))
            return Locked;
        var cost = price ?? PriceOf(sel);
        if (Credit < cost)
            return InsufficientFunds;

        var selNumber = int.Parse(sel, Inv);
        Event(SelectionStart, selNumber);
        Thread.Sleep(300);
        var fromCard = Math.Min(cashless, cost);
        cashless -= fromCard;
        cash -= cost - fromCard;
        var sale = sales.TryGetValue(sel, out var s) ? s : sales[sel] = new int[2];
        sale[0]++;
        sale[1] += cost;
        Event(SelectionOk, selNumber);
        if (settings["set.setSingleVend"] == "1" && Credit > 0)
        {
            Event(CoinPayout, Credit);
            cash = cashless = 0;
        }
        return Ok;
    }

    /// <summary>
    /// Locked by a health lock (any selection not exempted in selHealth.0 while health is FAIL), a
    /// machine lockout (td slots 0-4) or a selection lockout (selLockout.N during td slot N+5) whose
    /// time window is now.
    /// </summary>
    private bool IsLocked(string sel)
    {
        if (health == "FAIL" && !settings["selHealth.0"].Split(';').Contains(sel))
            return true;
        for (int n = 0; n < 10; n++)
        {
            if (n >= 5 && !settings["selLockout." + (n - 5)].Split(';').Contains(sel))
                continue;
            if (InWindow(settings["td.disable." + n], settings["td.enable." + n]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Start and end are "day,hour24,minute,pmOffset"; day 0-6 Sunday-Saturday, 7 weekdays, 8 every
    /// day, 99 none. The window may pass midnight.
    /// </summary>
    private bool InWindow(string start, string end)
    {
        var s = start.Split(',').Select(v => int.TryParse(v, out var i) ? i : 99).ToArray();
        var e = end.Split(',').Select(v => int.TryParse(v, out var i) ? i : 99).ToArray();
        if (s.Length < 3 || e.Length < 3)
            return false;
        var now = Now;
        var day = (int)now.DayOfWeek;
        bool dayMatches = s[0] == 8 || s[0] == day || (s[0] == 7 && day >= 1 && day <= 5);
        var from = new TimeSpan(s[1], s[2], 0);
        var to = new TimeSpan(e[1], e[2], 0);
        var t = now.TimeOfDay;
        return dayMatches && (from <= to ? t >= from && t < to : t >= from || t < to);
    }

    private void Press(string key)
    {
        if (key == "~")
        {
            programming = !programming;
            entry = "";
            messages.Clear();
            return;
        }
        if (programming)
            return;
        if (key == "*" || key == "#")
        {
            entry = "";
            return;
        }
        if (key.Length != 1 || !char.IsDigit(key[0]))
            return;

        entry += key;
        if (entry.Length < 3)
            return;
        var sel = entry;
        entry = "";
        string outcome;
        if (!selections.Contains(sel))
            outcome = "NOT AVAILABLE";
        else if (IsLocked(sel))
            outcome = "LOCKED";
        else if (Credit < PriceOf(sel))
            outcome = "$" + (PriceOf(sel) / 100M).ToString("0.00", Inv);
        else
            outcome = Sell(sel, null) == Ok ? "THANKYOU" : "NOT AVAILABLE";
        Show(("SELECT " + sel, 1), (outcome, 3));
    }

    private void Show(params (string Text, double Seconds)[] texts)
    {
        messages.Clear();
        var from = DateTime.Now;
        foreach (var (text, seconds) in texts)
        {
            messages.Add((text, from, from.AddSeconds(seconds)));
            from = from.AddSeconds(seconds);
        }
    }

    private string Display()
    {
        var now = DateTime.Now;
        var message = messages.FirstOrDefault(m => m.From <= now && now < m.To).Text;
        if (fixedDisplay != null)
            return fixedDisplay;
        if (message != null)
            return message;
        return programming ? "PROGRAM MODE" : "SELECT " + entry.PadRight(3, '_');
    }

    private string Dex()
    {
        var lines = new List<string>
        {
            "DXS*SIMUCB0001*VA*V0/6*1",
            "ST*001*0001",
            $"ID1*{MachineId}*SIMULATOR*{Firmware}",
            $"CA2*{cashIn}*0*0*0",
            $"DA2*{cashlessIn}*0*0*0",
            $"VA1*{sales.Values.Sum(v => v[1])}*{sales.Values.Sum(v => v[0])}*0*0"
        };
        foreach (var sel in selections)
        {
            var sale = sales.TryGetValue(sel, out var s) ? s : new int[2];
            lines.Add($"PA1*{sel}*{PriceOf(sel)}");
            lines.Add($"PA2*{sale[0]}*{sale[1]}*0*0");
        }
        lines.Add($"EA3*0*{Now:yyMMdd}*{Now:HHmm}");
        lines.Add($"SE*{lines.Count - 1}*0001");
        lines.Add("DXE*1*1");
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>
    /// One test input line; returns "OK" or "ERR ...".
    /// </summary>
    public string Input(string line)
    {
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return "ERR empty";
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        lock (sync)
        {
            switch (parts[0])
            {
                case "coin":
                case "bill":
                case "card":
                    if (!int.TryParse(arg, NumberStyles.None, Inv, out var cents) || cents <= 0)
                        return "ERR amount in cents";
                    if (maxCredit > 0 && Credit + cents > maxCredit)
                    {
                        Event(CoinReject, cents);
                        return "OK rejected (max credit)";
                    }
                    if (parts[0] == "card")
                    {
                        cashless += cents;
                        cashlessIn += cents;
                    }
                    else
                    {
                        cash += cents;
                        cashIn += cents;
                    }
                    Event(parts[0] == "coin" ? CoinInTube : parts[0] == "bill" ? BillIn : CardIn, cents);
                    return "OK";
                case "door":
                    if (arg != "open" && arg != "close")
                        return "ERR door open|close";
                    door = arg == "open";
                    Event(door ? DoorOpen : DoorClosed, 0);
                    return "OK";
                case "temp":
                    if (arg != "none" && !int.TryParse(arg, out _))
                        return "ERR temp <°F>|none";
                    temperature = arg == "none" ? "" : arg;
                    return "OK";
                case "health":
                    if (!new[] { "OK", "DOOR", "FAIL", "DISABLED", "NOT_SUPPORTED" }.Contains(arg))
                        return "ERR health OK|DOOR|FAIL|DISABLED|NOT_SUPPORTED";
                    if (arg != health && (arg == "FAIL" || health == "FAIL"))
                        Event(arg == "FAIL" ? HealthOn : HealthOff, 0);
                    health = arg;
                    return "OK";
                case "motion":
                    if (arg != "ENABLED" && arg != "DISABLED")
                        return "ERR motion ENABLED|DISABLED";
                    motion = arg;
                    return "OK";
                case "price":
                    var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length != 2 || !selections.Contains(p[0]) || Write("sel." + p[0], p[1]) != "OK")
                        return "ERR price <sel> <cents>";
                    Event(RemotePriceChange, int.Parse(p[0], Inv));
                    return "OK";
                case "display":
                    fixedDisplay = arg.Length > 0 ? arg : null;
                    return "OK";
                case "state":
                    return $"OK credit={Credit} cash={cash} cashless={cashless} door={(door ? "open" : "closed")} temp={temperature} health={health} " +
                           $"motion={motion} display=\"{Display()}\" events={events.Count} clock={Now.ToString(ClockFormat, Inv)}";
                default:
                    return "ERR unknown input";
            }
        }
    }
}
