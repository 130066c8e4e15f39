using System;
using System.IO;
using FendaVia.Influx.EquipmentConstraint.Example;

// Relative paths of the settings (data files, mapping file) are read beside the program.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
ExampleHost.Build(args).Run();
