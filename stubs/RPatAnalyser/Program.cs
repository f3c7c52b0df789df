// Stand-in for RPatAnalyser.exe, the program that analyses an uploaded study and makes its report,
// which no machine here has. It takes <study folder> <study> <action> <new patient> <AHI desat>
// <login>, reads the patient from source/patient.xml of the study folder and writes
// Results/statistics.xml there. Exit codes are those its caller looks up through
// AnalyzerProcessHelper: 0 success, 1 wrong parameters, 8 patient file not found, 0x80 patient XML
// unreadable.
using System;
using System.IO;
using System.Xml.Linq;

namespace RPatAnalyser
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 6 || !Directory.Exists(args[0]))
            {
                return 1;
            }
            var patientFile = Path.Combine(args[0], "source", "patient.xml");
            if (!File.Exists(patientFile))
            {
                return 8;
            }
            XElement patient;
            try
            {
                patient = XDocument.Load(patientFile).Root;
            }
            catch (Exception)
            {
                return 0x80;
            }
            var results = Directory.CreateDirectory(Path.Combine(args[0], "Results")).FullName;
            new XElement("Statistics", new XElement("Study", args[1]), new XElement("Action", args[2]), new XElement("AHIDesat", args[4]),
                new XElement("AnalysedBy", args[5]), patient).Save(Path.Combine(results, "statistics.xml"));
            return 0;
        }
    }
}
