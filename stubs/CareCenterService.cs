// Stand-in for the Care Center service: listens on its named pipe "ACCPipe" and prints each
// command a client sends; "LaunchUI" is where the real service opens the app. Runs until stopped.
using System;
using System.IO;
using System.IO.Pipes;

while (true)
{
    using (NamedPipeServerStream pipe = new NamedPipeServerStream("ACCPipe", PipeDirection.In))
    {
        pipe.WaitForConnection();
        using (StreamReader reader = new StreamReader(pipe))
        {
            Console.WriteLine("CareCenterService: {0}", reader.ReadLine());
        }
    }
}
