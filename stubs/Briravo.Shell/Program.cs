// Sustituto de Briravo.Shell.exe, la aplicación Briravo: solo indica que el instalador la ha arrancado.
using System;

namespace Briravo.Shell
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("Briravo.Shell iniciado desde " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
