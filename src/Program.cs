/*
 * Turns the command line into a running frequency hopper, and reports any setup failure as the
 * exception message plus the usage line with exit code 1. The static fields fhss and radio are
 * shared by the two callbacks, so setup order matters. FHSS calls Hop, which tunes the rig through
 * radio. The rig calls PTT, which writes fhss.TX. So fhss must exist before the rig is created,
 * and radio must exist before hopping starts.
 */
using System;
using System.Collections.Generic;
using FHR.RadioControls;
using FHR.Sequences;

namespace FHR
{
    /// <summary>
    /// Builds the hop sequence, FHSS and the rig control from key=value arguments, joins the rig's
    /// PTT to FHSS.TX, and hops until 'q' or the end of standard input.
    /// </summary>
    static class Program
    {
        private const string Usage = "usage: FHR radio=cat|civ|kenwood port=PORT baud=N [address=HEX] ptt=METHOD sequence=const|ramp|triangle|hash base=HZ [hop=HZ channels=N] [function=NAME key=TEXT] [offset=N] period=MS [rxoffset=MS] [txoffset=MS]";

        private static FHSS fhss;
        private static IRadioControl radio;

        static void Main(string[] args)
        {
            // Splitting at the first '=' only lets values contain '=', so "key=a=b" stores "a=b".
            // An argument without '=' maps to an empty string. A repeated key keeps its last
            // value.
            Dictionary<string, string> options = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                string[] pair = arg.Split(new char[] { '=' }, 2);
                options[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            // Every lookup and parse of setup happens inside this block. A missing key, a
            // malformed number and an unknown name all end in the catch below.
            try
            {
                ISpreadSequence sequence = CreateSequence(options);
                sequence.Offset = ulong.Parse(options.GetValueOrDefault("offset", "0"));
                // fhss is assigned before CreateRadio runs, since the PTT callback handed to the
                // rig writes fhss.TX.
                fhss = new FHSS(Hop, sequence, TimeSpan.FromMilliseconds(long.Parse(options["period"])));
                // Offsets are given in milliseconds and stored as ticks: rxoffset=50 becomes 50 ×
                // 10,000 = 500,000 ticks.
                fhss.RXOffset = long.Parse(options.GetValueOrDefault("rxoffset", "0")) * TimeSpan.TicksPerMillisecond;
                fhss.TXOffset = long.Parse(options.GetValueOrDefault("txoffset", "0")) * TimeSpan.TicksPerMillisecond;
                radio = CreateRadio(options);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                Environment.ExitCode = 1;
                return;
            }

            // The pin methods read the line at open without raising the callback.
            fhss.TX = radio.PTTState;
            // Hopping starts only after radio is assigned, because Hop calls radio.SetFrequency.
            fhss.Start();

            string line;
            // The loop ends on "q" or at the end of standard input. Any other line, even an empty
            // one, prints one status line.
            while ((line = Console.ReadLine()) != null && line != "q")
            {
                Console.WriteLine("missed {0} latency {1} ptt {2} rx {3}", fhss.Missed, fhss.Latency, radio.PTTState, BitConverter.ToString(radio.RXBytes));
            }

            // The hopper is stopped before the rig is closed, the reverse of their start order.
            fhss.Stop();
            radio.Close();
        }

        private static ISpreadSequence CreateSequence(Dictionary<string, string> options)
        {
            // base is parsed before the switch, so every sequence needs it. hop and channels are
            // read only by the three non-constant kinds.
            ulong baseHz = ulong.Parse(options["base"]);
            switch (options["sequence"])
            {
                case "const":
                    return new ConstSequence(baseHz);
                case "ramp":
                    return new RampSequence(baseHz, ulong.Parse(options["hop"]), ulong.Parse(options["channels"]));
                case "triangle":
                    return new TriangleSequence(baseHz, ulong.Parse(options["hop"]), ulong.Parse(options["channels"]));
                case "hash":
                    // Enum.Parse matches member names case-sensitively and also accepts numeric
                    // strings. An unknown name throws an ArgumentException, which Main prints, as
                    // ProgramTests checks with MD5.
                    HashSequence.HashFunction function = (HashSequence.HashFunction)Enum.Parse(typeof(HashSequence.HashFunction), options["function"]);
                    return new HashSequence(baseHz, ulong.Parse(options["hop"]), ulong.Parse(options["channels"]), function, options["key"]);
                default:
                    throw new ArgumentException("unknown sequence " + options["sequence"]);
            }
        }

        private static IRadioControl CreateRadio(Dictionary<string, string> options)
        {
            string portName = options["port"];
            int baudRate = int.Parse(options["baud"]);
            // port, baud and ptt are read before the switch, so they are required even when the
            // radio name turns out to be unknown.
            RadioControl.TXDetectMethod method = (RadioControl.TXDetectMethod)Enum.Parse(typeof(RadioControl.TXDetectMethod), options["ptt"]);
            switch (options["radio"])
            {
                case "cat":
                    return new CAT(portName, baudRate, method, PTT);
                case "civ":
                    // The address is parsed as hexadecimal: "94" gives 0x94. Only civ looks it up.
                    return new CIV(portName, baudRate, Convert.ToByte(options["address"], 16), method, PTT);
                case "kenwood":
                    return new Kenwood(portName, baudRate, method, PTT);
                default:
                    throw new ArgumentException("unknown radio " + options["radio"]);
            }
        }

        /// <summary>
        /// FHSS calls this with each new frequency. It tunes first and prints afterwards, so "hop
        /// N" appears only after SetFrequency has returned.
        /// </summary>
        private static void Hop(ulong freqHz)
        {
            radio.SetFrequency(freqHz);
            Console.WriteLine("hop {0}", freqHz);
        }

        /// <summary>
        /// The rig calls this on a PTT change. The new state goes straight to fhss.TX before the
        /// line is printed.
        /// </summary>
        private static void PTT(bool ptt)
        {
            fhss.TX = ptt;
            Console.WriteLine(ptt ? "PTT on" : "PTT off");
        }
    }
}
