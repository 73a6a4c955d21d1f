using System;
using LibRebirth;

/// <summary>
/// Lists the cat files of a game folder with their entries, then extracts every asset.
/// Usage: dotnet run --project example -- GAME_FOLDER DEST_FOLDER
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        RebirthFileUtil util = new RebirthFileUtil();
        try
        {
            util.SetRootDir(args[0]);
            foreach (string catFile in util.GetCatFiles())
            {
                Console.WriteLine(catFile);
                foreach (CatEntry entry in util.GetFilesInCat(catFile))
                {
                    Console.WriteLine("  " + entry.AssetPath + " (" + entry.Size + " bytes at " + entry.ByteOffset + ")");
                }
            }
            util.ExtractAll(args[1], () => false);
            Console.WriteLine("Extracted all assets to " + args[1]);
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
    }
}
