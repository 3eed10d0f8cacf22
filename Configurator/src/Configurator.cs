/*
 * Program entry point: builds one Licensing instance and calls its CreateLicense method.
 */
using System;

using EvveTra.Cobalt.Configurator;

namespace Configurator
{
    class Configurator
    {
	    /// <summary>
	    /// STAThread makes the main thread a single-threaded COM apartment.
	    /// </summary>
	    [STAThread()]
	    static void Main(string[] args)
	    {
            Licensing lic = new Licensing();
            lic.CreateLicense();
	    }
    }
}
