using System;
using System.Globalization;
using System.Linq;
using System.Text;
using DeviceService.DataClasses;

namespace DeviceService.Devices
{
    /// <summary>
    /// A board command and its reply. This file holds the board's wire format: the text each command
    /// sends (CR-terminated) and how each reply (ETX-terminated) is read. Typed replies start with the
    /// command's keyword, so a reply meant for another command gives a null result.
    /// </summary>
    public abstract class UCBCommand : iUCBCommand
    {
        public string Name { get; set; }
        public bool Completed { get; set; }
        public int Timeout { get; set; } = 2000;
        public bool TimedOut { get; set; }
        public bool Etx { get; set; } = true;

        protected string[] Args;
        protected string Reply;

        protected UCBCommand(string name, params string[] args)
        {
            Name = name;
            Args = args;
        }

        public int GetTimeout()
        {
            return Timeout;
        }

        public abstract string GetCommand();

        public bool SetParams(object[] objParams)
        {
            Args = (objParams ?? new object[0]).Select(p => p?.ToString()).ToArray();
            return true;
        }

        /// <summary>
        /// Takes the bytes read so far; true once the reply is complete (its ETX arrived).
        /// </summary>
        public bool SetResponse(byte[] response)
        {
            var text = Encoding.ASCII.GetString(response);
            int end = text.IndexOf((char)UcbWire.ETX);
            Completed = !Etx || end >= 0;
            Reply = end >= 0 ? text.Substring(0, end) : text;
            return Completed;
        }

        public iUCBResponse GetResult()
        {
            if (TimedOut || !Completed)
                return TimeoutResult();
            try
            {
                return Parse(Reply);
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected string Arg(int index)
        {
            return Args != null && Args.Length > index ? Args[index] : null;
        }

        /// <summary>
        /// Text replies stand as they are; typed commands parse theirs.
        /// </summary>
        protected virtual iUCBResponse Parse(string reply)
        {
            return new UCBResponse { Response = reply };
        }

        protected virtual iUCBResponse TimeoutResult()
        {
            return null;
        }

        /// <summary>
        /// The ';'-separated fields after the keyword, or null when the reply is not this command's.
        /// </summary>
        protected static string[] Fields(string reply, string keyword)
        {
            var fields = reply.Split(';');
            return fields[0] == keyword ? fields.Skip(1).ToArray() : null;
        }
    }

    /// <summary>
    /// REV -> REV;&lt;firmware&gt;;&lt;machine id&gt;
    /// </summary>
    public class Revision : UCBCommand
    {
        public Revision() : base("Revision") { }

        public override string GetCommand() => "REV";

        protected override iUCBResponse Parse(string reply)
        {
            var f = Fields(reply, "REV");
            return f == null ? null : new RevisionResult { Response = reply, FirmwareRelease = f[0], MachineId = f[1] };
        }
    }

    /// <summary>
    /// STATUS -> STATUS;door=0|1;credit=&lt;cents&gt;;temp=&lt;°F or empty&gt;;health=&lt;HealthStatus&gt;;motion=&lt;MotionSensorStatus&gt;;events=&lt;count&gt;
    /// </summary>
    public class Status : UCBCommand
    {
        public Status() : base("Status") { }

        public override string GetCommand() => "STATUS";

        protected override iUCBResponse Parse(string reply)
        {
            var f = Fields(reply, "STATUS");
            if (f == null)
                return null;
            var values = f.Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            return new StatusResult
            {
                Response = reply,
                DoorOpen = values["door"] == "1",
                Credit = UcbWire.FromCents(values["credit"]),
                Temperature = values["temp"],
                HealthStatus = Enum.Parse<HealthStatus>(values["health"]),
                MotionSensorStatus = Enum.Parse<MotionSensorStatus>(values["motion"]),
                EventsReady = int.Parse(values["events"]) > 0
            };
        }
    }

    /// <summary>
    /// EVENTS (empties the board's buffer) -> EVENTS;&lt;code&gt;,&lt;parameter&gt;,&lt;yyyyMMddHHmmss&gt;;...
    /// </summary>
    public class Events : UCBCommand
    {
        public Events() : base("Events") { }

        public override string GetCommand() => "EVENTS";

        protected override iUCBResponse Parse(string reply)
        {
            var f = Fields(reply, "EVENTS");
            if (f == null)
                return null;
            var result = new EventsResult { Response = reply };
            foreach (var e in f.Where(e => e.Length > 0).Select(e => e.Split(',')))
            {
                result.Events.Add(new UCBEvent
                {
                    Event = (UCBEventTypes)int.Parse(e[0]),
                    Parameter = int.Parse(e[1]),
                    Occurance = DateTime.ParseExact(e[2], "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                });
            }
            return result;
        }
    }

    /// <summary>
    /// FUNDS -> FUNDS;cash=&lt;cents&gt;;cashless=&lt;cents&gt;
    /// </summary>
    public class Funds : UCBCommand
    {
        public Funds() : base("Funds") { }

        public override string GetCommand() => "FUNDS";

        protected override iUCBResponse Parse(string reply)
        {
            var f = Fields(reply, "FUNDS");
            if (f == null)
                return null;
            var cashless = f.First(p => p.StartsWith("cashless=")).Substring("cashless=".Length);
            return new FundsResult { Response = reply, Cashless = UcbWire.FromCents(cashless) };
        }
    }

    /// <summary>
    /// KEY &lt;key&gt; presses a keypad key (0-9 * # ~), KEY alone only reads; the reply is the display text.
    /// </summary>
    public class Key : UCBCommand
    {
        public Key(string key) : base("Key", key) { }

        public override string GetCommand() => string.IsNullOrEmpty(Arg(0)) ? "KEY" : "KEY " + Arg(0);
    }

    /// <summary>
    /// SELL &lt;sel&gt; S (board price) or SELL &lt;sel&gt; PR&amp;&lt;cents&gt; (price given) -> SELL;&lt;UCBMachineStatus code&gt;;&lt;remaining credit in cents&gt;
    /// </summary>
    public class Sell : UCBCommand
    {
        public Sell(string selection) : base("Sell", selection) { Timeout = 60000; }

        public Sell(string selection, string price) : base("Sell", selection, price) { Timeout = 60000; }

        public override string GetCommand() => "SELL " + Arg(0) + (Arg(1) == null ? " S" : " PR&" + UcbWire.ToCents(Arg(1)));

        protected override iUCBResponse Parse(string reply)
        {
            var f = Fields(reply, "SELL");
            return f == null ? null : new SellResult { Response = reply, Status = (UCBMachineStatus)int.Parse(f[0]), Credit = UcbWire.FromCents(f[1]) };
        }
    }

    /// <summary>
    /// PRICE &lt;sel&gt; -> PRICE;&lt;sel&gt;;&lt;cents&gt;
    /// </summary>
    public class Price : UCBCommand
    {
        public Price(string selection) : base("Price", selection) { }

        public override string GetCommand() => "PRICE " + Arg(0);

        protected override iUCBResponse Parse(string reply)
        {
            var f = Fields(reply, "PRICE");
            return f == null || f[0] != Arg(0) ? null : new PriceResult { Response = reply, Amount = UcbWire.FromCents(f[1]) };
        }
    }

    /// <summary>
    /// SELS -> &lt;sel&gt;;&lt;sel&gt;;...; (every selection followed by ';')
    /// </summary>
    public class Sels : UCBCommand
    {
        public Sels() : base("Sels") { }

        public override string GetCommand() => "SELS";
    }

    /// <summary>
    /// read sel. -> OK CR LF then sel.&lt;n&gt;;&lt;cents&gt; CR LF per selection
    /// </summary>
    public class ReadSelectionPrices : UCBCommand
    {
        public ReadSelectionPrices() : base("ReadSelectionPrices") { Timeout = 5000; }

        public override string GetCommand() => "read sel.";

        protected override iUCBResponse TimeoutResult() => new UCBResponse { Response = string.Empty };
    }

    /// <summary>
    /// read &lt;part of a name&gt; (or read alone for all) -> OK CR LF then &lt;name&gt;;&lt;value&gt; CR LF for each
    /// setting whose name holds the text, in the board's order
    /// </summary>
    public class Read : UCBCommand
    {
        public Read(string parameter) : base("Read", parameter) { Timeout = 5000; }

        public override string GetCommand() => string.IsNullOrEmpty(Arg(0)) ? "read" : "read " + Arg(0);

        protected override iUCBResponse TimeoutResult() => new UCBResponse { Response = string.Empty };
    }

    /// <summary>
    /// &lt;name&gt;=&lt;value&gt; (the value may hold ';' ',' '/' and spaces) -> OK, or ERR for an unknown name
    /// </summary>
    public class UcbSetting : UCBCommand
    {
        public UcbSetting(string setting, string value) : base("UcbSetting", setting, value) { }

        public override string GetCommand() => Arg(0) + "=" + Arg(1);
    }

    /// <summary>
    /// MAXCREDIT &lt;n&gt; -> OK
    /// </summary>
    public class MaxCredit : UCBCommand
    {
        public MaxCredit(int maxCredit) : base("MaxCredit", maxCredit.ToString(CultureInfo.InvariantCulture)) { }

        public override string GetCommand() => "MAXCREDIT " + Arg(0);
    }

    /// <summary>
    /// ESCROW (pays the credit back) -> ESCROW;&lt;returned cents&gt;
    /// </summary>
    public class Escrow : UCBCommand
    {
        public Escrow() : base("Escrow") { }

        public override string GetCommand() => "ESCROW";
    }

    /// <summary>
    /// DEX -> the DEX audit text, lines ending CR LF
    /// </summary>
    public class Dex : UCBCommand
    {
        public Dex() : base("Dex") { Timeout = 30000; }

        public override string GetCommand() => "DEX";

        protected override iUCBResponse TimeoutResult() => new UCBResponse { Response = string.Empty };
    }
}
