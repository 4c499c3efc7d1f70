// Prints a version; tests use its built DLL as the release file.
System.Console.WriteLine("1.0.1");
