// The start: does the agent's part for the plugin and no more. Reads a machine file, creates the
// agent stand-in and the real ProximitySensor, then routes the commands read from standard input
// (one a line, '#' starts a comment) the way the agent routes them. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using Stubs.Sensing;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor;

namespace Host
{
    public static class Program
    {
        /// <summary>Sensors attached so far; the next one gets the id sensor-N.</summary>
        private static int _Attached;

        /// <summary>
        /// Gives 2 when no machine file is named and 0 once input ends; failed commands do not
        /// change the exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Host.exe MACHINE.xml [agent-service-name] < script");
                return 2;
            }
            Machine.Load(args[0]);
            var agent = new Agent(args.Length > 1 ? args[1] : "TorritixOptimizer");
            // The instance is not kept here, so the script reaches it only through agent.
            new ProximitySensor(agent);

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                // Everything from the first '#' on is dropped, so "start # go" runs "start". A
                // blank or comment-only line gives no words and is skipped without an echo.
                int comment = line.IndexOf('#');
                string[] words = (comment >= 0 ? line.Substring(0, comment) : line)
                    .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + string.Join(" ", words));
                try
                {
                    Run(agent, words);
                }
                catch (Exception ex)
                {
                    // Only one level of wrapping is removed, so the message of an exception nested
                    // two deep is not shown.
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
            }
            return 0;
        }

        private static void Run(Agent agent, string[] words)
        {
            // Commands index rest directly, so a missing argument throws IndexOutOfRangeException,
            // which Main prints as an error.
            string[] rest = words.Skip(1).ToArray();
            switch (words[0])
            {
                case "start": agent.Start(); break;
                case "activate": agent.Activate(); break;
                case "deactivate": agent.Deactivate(); break;
                case "stop": agent.Stop(); break;
                case "state": Console.WriteLine("state: " + agent.State); break;
                case "get": Console.WriteLine(rest[0] + " = " + agent.GetSetting(rest[0])); break;
                // The value is the remaining words rejoined with single spaces, so "set Name a
                // b" sends "a b".
                case "set": Console.WriteLine("result: " + agent.SetSetting(rest[0], string.Join(" ", rest.Skip(1)))); break;
                case "meta": Console.WriteLine("result: " + agent.SetMetadata(rest[0], rest[1])); break;
                case "settings":
                    foreach (var item in agent.ListSettings())
                    {
                        Console.WriteLine(item);
                    }
                    break;
                case "call": Console.WriteLine("returns: " + Show(agent.Call(rest[0], rest.Skip(1).ToArray()))); break;
                case "action":
                    // Each word after the first two splits at its first '=', so "k=a=b" maps k to
                    // "a=b" and a bare "k" maps to "". A repeated key makes ToDictionary throw.
                    agent.UserAction(rest[0], rest[1], rest.Skip(2).Select(p => p.Split(new[] { '=' }, 2))
                        .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""));
                    break;
                // The word "none" passes null instead of a name.
                case "network": agent.NetworkChanged(rest[0] == "none" ? null : rest[0]); break;
                case "notify": agent.SettingChanged(rest[0], rest[1]); break;
                case "bios": agent.BiosAlert(rest[0]); break;
                case "expire": agent.ExpireSchedulerEvent(int.Parse(rest[0])); break;
                case "power": agent.Power(rest[0]); break;
                case "session": agent.Session(rest[0], rest.Length > 1 ? rest[1] : "user"); break;
                case "service": SensingService.Raise(rest[0], rest.Skip(1).ToArray()); break;
                case "sensor":
                    if (rest[0] == "attach")
                    {
                        // Ids count up from sensor-1 over the whole run and are not reused after a
                        // detach.
                        string id = "sensor-" + (++_Attached);
                        Console.WriteLine("sensor id: " + id);
                        Machine.AttachSensor(new MachineSensor
                        {
                            Id = id,
                            Usage = int.Parse(rest[1]),
                            DevicePath = rest[2],
                            External = rest.Length > 3 && rest[3] == "external",
                        });
                    }
                    else
                    {
                        // Any first word other than "attach" detaches, taking the id from the
                        // second word.
                        Machine.DetachSensor(rest[1]);
                    }
                    break;
                case "monitors": Machine.SetMonitorCount(int.Parse(rest[0])); break;
                case "registry":
                    if (rest[0] == "delete")
                    {
                        // The text up to the first backslash is cut off, so
                        // "HKEY_LOCAL_MACHINE\SOFTWARE\X" deletes SOFTWARE\X under LocalMachine.
                        // False means a missing key is not an error.
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(rest[1].Substring(rest[1].IndexOf('\\') + 1), false);
                    }
                    else
                    {
                        // rest[0] must be a full key path that starts with a hive name, and the
                        // value is always written as a string.
                        Microsoft.Win32.Registry.SetValue(rest[0], rest[1], string.Join(" ", rest.Skip(2)));
                    }
                    break;
                case "wait": System.Threading.Thread.Sleep(int.Parse(rest[0])); break;
                default: Console.WriteLine("unknown command: " + words[0]); break;
            }
        }

        private static string Show(object value)
        {
            // Strings are excluded because they enumerate as chars. Nested collections print as
            // [a, [b, c]].
            if (value is System.Collections.IEnumerable items && !(value is string))
            {
                return "[" + string.Join(", ", items.Cast<object>().Select(Show)) + "]";
            }
            // A null value gives an empty string.
            return Convert.ToString(value);
        }
    }
}
