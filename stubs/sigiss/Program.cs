// Substituto (stand-in) do web service SigISS da prefeitura: inicia o ServidorSigiss no prefixo dado.
using System;
using System.Threading;

namespace sigiss
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8085/";
            new ServidorSigiss(prefixo).Inicia();
            Console.WriteLine("SigISS (substituto) atendendo em " + prefixo + "servico.asmx");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
