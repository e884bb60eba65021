using System;

public class Hello
{
    public static string Main(string[] args)
    {
        return "Hello, " + string.Join(" ", args);
    }
}
