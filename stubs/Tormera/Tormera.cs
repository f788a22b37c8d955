// Stand-in for Tormera.exe, the installed product (not rebuilt here). It connects to the setup's SoltaTixNamedPipe,
// sends a status line and READY, then stays alive a while (3 s) before it exits.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

class Tormera
{
    static void Main()
    {
        try
        {
            using (var pipe = new NamedPipeClientStream(".", "SoltaTixNamedPipe", PipeDirection.InOut))
            {
                pipe.Connect(3000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine("Tormera is starting");
                writer.WriteLine("READY");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("No setup to talk to: " + ex.Message);
        }
        Thread.Sleep(3000);
    }
}
