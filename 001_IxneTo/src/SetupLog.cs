/*
 * Opens a new, uniquely named log under a root folder and writes a marker line and a start time.
 * It then deletes older logs it recognises as its own, keeping the two newest besides the current
 * one. Write appends timestamped lines, and Dispose closes the file.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;

using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace IxneTo;

internal sealed class SetupLog:IDisposable
{
    private const string Marker="Legends Setup servicing log v1";
    private readonly StreamWriter writer;
    internal string Path{get;}
    internal SetupLog(string root)
    {
        // Checks root and every existing ancestor before anything is created. A reparse point at
        // any level aborts; levels that do not exist yet are skipped.
        for(var directory=new DirectoryInfo(root);directory is not null;directory=directory.Parent)
            if(directory.Exists&&directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Setup log directory is redirected.");
        Directory.CreateDirectory(root);
        // The fixed-width UTC timestamp and the 32 lowercase hex digits of the GUID in "N" format
        // match the pattern used in Owned.
        Path=System.IO.Path.Combine(root,$"Legends-Setup-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.log");
        // CreateNew fails if the name already exists, and AutoFlush puts each line on disk as soon
        // as it is written.
        writer=new(new FileStream(Path,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){AutoFlush=true};
        writer.WriteLine(Marker);
        writer.WriteLine(DateTimeOffset.Now.ToString("O"));
        try{
            // Because the timestamp has a fixed width, a descending name sort puts the newest
            // first, so Skip(2) keeps two old logs. Any failure closes the writer before
            // rethrowing.
            foreach(var old in Directory.EnumerateFiles(root,"Legends-Setup-*.log")
                .Where(p=>p!=Path&&Owned(p)).OrderByDescending(System.IO.Path.GetFileName,
                StringComparer.Ordinal).Skip(2).ToArray())File.Delete(old);
        }catch{writer.Dispose();throw;}
    }
    private static bool Owned(string path)
    {
        if(File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))return false;
        // Only regular files with an exact generated name and the marker on their first line are
        // treated as deletable.
        if(!Regex.IsMatch(System.IO.Path.GetFileName(path),@"^Legends-Setup-\d{8}-\d{9}-[0-9a-f]{32}\.log$"))return false;
        using var file=new StreamReader(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite));
        return file.ReadLine()==Marker;
    }
    internal void Write(string message)
    {
        // The lock keeps lines from concurrent callers whole.
        lock(writer)writer.WriteLine($"{DateTimeOffset.Now:O} {message}");
    }
    public void Dispose()=>writer.Dispose();
}
