// Stand-in for the NativeShare plug-in: Share() prints the files a phone's share sheet would get.
using System;
using System.Collections.Generic;

public class NativeShare
{
    private readonly List<string> files = new List<string>();

    public NativeShare AddFile(string filePath, string mime = null)
    {
        files.Add(filePath);
        return this;
    }

    public void Share()
    {
        Console.WriteLine("NativeShare: " + string.Join(" ", files));
    }
}
