/*
 * Takes an export type, a JSON path, a template path and an output path from the command line,
 * prints them, and builds an Exporter from the last three. It runs the PowerPoint export only when
 * the type is "powerpoint", ignoring case.
 */
using System;

namespace OfficeExport
{
    class Program
    {
        /// <summary>
        /// When true, Main ignores args and uses the hard-coded values below.
        /// </summary>
        private static bool isDebug = false;
        
        static void Main(string[] args)
        {
            string type;
            string json;
            string template;
            string output;
            //Set params correctly
            if (isDebug)
            {
                type = "powerpoint";
                json = @"C:\Code\obnolia-office-export\OfficeExport\resources\debug.json";
                template = @"C:\Code\obnolia-office-export\OfficeExport\resources\Default.potx";
                output = @"C:\Code\obnolia-office-export\OfficeExport\resources\Output.pptx";
            }
            else
            {
                // With fewer than four arguments, indexing throws IndexOutOfRangeException.
                type = args[0];
                json = args[1];
                template = args[2];
                output = args[3];
            }

            Console.WriteLine("Type: " + type);
            Console.WriteLine("JSON: " + json);
            Console.WriteLine("Template: " + template);
            Console.WriteLine("Output: " + output);

            // The Exporter is built before the type check, so any other type creates it but
            // exports nothing.
            Exporter exporter = new Exporter(json, template, output);
            //Create powerpoint APP
            if (type.ToLower().Equals("powerpoint"))
            {
                Console.WriteLine("Create powerpoint");
                exporter.PowerPointExport();
                Console.WriteLine("Done");
            }
        }
    }
}
