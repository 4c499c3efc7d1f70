/*
 * Empties the application's Logs and executables folders under one storage root. Cleanup calls
 * Remove for each folder. Remove walks the tree depth first, runs Validate on every entry before
 * touching it, and keeps going past entries it cannot delete, then reports them together as one
 * IOException.
 */
using System.IO;
namespace AldeNix.Loader.Services;
public sealed class BlockCleanupService
{
    private readonly string _root;
    /// <summary>
    /// A volume root such as C:\ is refused because GetPathRoot returns that same string.
    /// </summary>
    public BlockCleanupService(string? root=null){_root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AldeNix")));if(_root==Path.GetPathRoot(_root))throw new ArgumentException("An application folder is required.");}
    /// <summary>
    /// An error in one folder does not stop the other, and only the false return reports it.
    /// </summary>
    public bool Cleanup(){bool ok=true;foreach(var name in new[]{"Logs","executables"}){try{Remove(Path.Combine(_root,name),name=="executables",name=="Logs");}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException){ok=false;}}return ok;}
    /// <summary>
    /// Appending the separator keeps a sibling like "AldeNixX" from matching the root. Every
    /// ancestor up to the volume root is checked, so a link anywhere on the path is refused.
    /// </summary>
    private void Validate(string path){string full=Path.GetFullPath(path); if(!full.StartsWith(_root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Cleanup path is outside application storage."); for(string? part=full; part!=null; part=Path.GetDirectoryName(part)) { if((File.Exists(part)||Directory.Exists(part))&&(File.GetAttributes(part)&FileAttributes.ReparsePoint)!=0) throw new IOException("Cleanup does not follow filesystem links."); }}
    /// <summary>
    /// preserveConfig is passed down the recursion, so config folders at any depth survive. A
    /// directory is deleted only once it is empty, so a kept config folder also keeps its parents.
    /// </summary>
    private void Remove(string directory,bool preserveConfig,bool removeSelf){Validate(directory);if(!Directory.Exists(directory))return;bool failed=false;foreach(var path in Directory.EnumerateFileSystemEntries(directory)){try{Validate(path);if((File.GetAttributes(path)&FileAttributes.Directory)!=0){if(preserveConfig&&Path.GetFileName(path).Equals("config",StringComparison.OrdinalIgnoreCase))continue;Remove(path,preserveConfig,true);}else File.Delete(path);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){failed=true;}}if(removeSelf&&!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory);if(failed)throw new IOException("Some application files could not be removed.");}
}
