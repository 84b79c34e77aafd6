// Stand-ins for the maker's WelbelioWorkflow (workflow settings, assembly resolve from the
// program's folder) and WelbelioSOAPCore (a message to the manager's named pipe).
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;

namespace WelbelioWorkflow
{
    public static class WelbelioWorkflowSettings
    {
        public static string ConnectionString;
    }

    public static class WelbelioWorkflowResolveEventHandler
    {
        /// <summary>Loads a missing assembly from the program's folder when it is there.</summary>
        public static Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}

namespace WelbelioSOAPCore
{
    public static class ProcessCommunication
    {
        public static int PipeSendTimeOutSec = 5;

        /// <summary>Writes the message to the named pipe when a listener takes it in time; else gives up quietly.</summary>
        public static void Send(string pipeName, string message)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    pipe.Connect(PipeSendTimeOutSec * 1000);
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
            }
        }
    }
}
