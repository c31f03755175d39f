/*
 * Field-only types carried as JSON: a Manifest lists a release's files and the parts of its zipped
 * package as Entry records of path, size and SHA-256 hex, and a Journal holds a backup name, a
 * status and its entries.
 */
using System.Collections.Generic;

public class Manifest
{
    public int schema;
    public long sequence;
    public int clientBuild;
    public string locale;
    public int minLauncher;
    public string version;
    public string[] notes;
    public long packageSize;
    public string packageSha256;
    public Entry[] files;
    public Entry[] chunks;
}

public class Entry
{
    public string path;
    public long size;
    public string sha256;
}

public class Journal
{
    public string backup;
    public string status;
    public List<JournalEntry> entries = new List<JournalEntry>();
}

public class JournalEntry
{
    public string path;
    public bool existed;
    public string oldHash;
}

public class LocalSettings
{
    public string client = "";
    public bool serverOnThisComputer;
}
