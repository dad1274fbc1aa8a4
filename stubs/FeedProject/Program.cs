// A stand-in for the feed project that the roles start: it only tells which role it runs in.
System.Console.WriteLine($"Feed project running as {System.Environment.GetEnvironmentVariable("RUNTIME_ROLE")}.");
