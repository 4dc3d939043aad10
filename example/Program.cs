/*
 * Connects to the recorder, prints every event it reports, sends each command-line argument as a
 * command and prints the reply; an AutomationException prints its message and exits with code 1.
 */
using System;


namespace welveLio.Net.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                using (var connection = Connection.OpenForRecorder(Connection.FindRecorderProgramPath()))
                {
                    // Attached before the loop, so events caused by the commands can be printed.
                    connection.EventArrived += (sender, e) => Console.WriteLine("event: " + e.JsonEvent);

                    foreach (string command in args)
                        Console.WriteLine("response: " + connection.ExecuteCommand(command));
                }

                return 0;
            }
            catch (AutomationException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
