using System;
using System.IO;
using System.IO.Pipes;

namespace Alririo.CareCenter.Plugin.ACCPlugin
{
    public class NamePipeManagement
    {
        public static NamePipeManagement Instance { get; } = new NamePipeManagement();

        /// <summary>
        /// Asks the Care Center service, over its named pipe "ACCPipe", to open the app. When no
        /// service answers within a few seconds, prints an error line and returns.
        /// </summary>
        public void LaunchUI()
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "ACCPipe", PipeDirection.Out))
                {
                    pipe.Connect(3000);
                    using (StreamWriter writer = new StreamWriter(pipe))
                    {
                        writer.WriteLine("LaunchUI");
                    }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine("error: {0}", exp.Message);
            }
        }
    }
}
