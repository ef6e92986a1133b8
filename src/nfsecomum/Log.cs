using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        private static readonly object trava = new object();

        // Acrescenta uma linha com data e hora ao integrador.log, na pasta do programa
        public static void WriteLine(string mensagem)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "integrador.log"),
                                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + mensagem + Environment.NewLine);
            }
        }
    }
}
