using System;

using EvveTra.Cobalt.Configurator;

namespace CheckLicense
{
    /// <summary>
    /// Plays the main program, which is not in this repository: it asks whether its trial still runs.
    /// </summary>
    class CheckLicense
    {
	    [STAThread()]
	    static void Main(string[] args)
	    {
            Licensing lic = new Licensing();
            Console.WriteLine(lic.LicenseIsValid() ? "The trial is valid." : "The trial is not valid.");
	    }
    }
}
