/*
 * Manages a named cache directory under the Android activity's cache directory, keeping only the
 * current version's subdirectory. The constructor builds the path and runs Clean at once, which
 * removes other version folders and loose files, or the whole directory when version is null.
 * Reads and writes then use cache/name/version. OpenWrite returns null and Store does nothing when
 * a file operation throws.
 */
using System;
using System.IO;

public class FileCache {
    string       name;
    string       version;
    string       cachePath;
    bool         cleaned;

    public FileCache(string name, string version) {
        this.name           = name;
        this.version        = version;
        this.cachePath      = GetParentCacheDir() + "/" + this.name;

        this.Clean();
    }

    public static string GetParentCacheDir() {
        var activity = android.app.Activity.current;
        return activity.getCacheDir();
    }

    public string GetPath() {
        return cachePath + "/" + version;
    }

    public void Clean() {
        if( cleaned )
            return;
        // Set before any work, so Clean runs at most once per instance even if deletion fails.
        cleaned = true;
        
        if( !Directory.Exists( cachePath ) )
            return;

        // A null version means no version is kept, so the whole named directory is removed.
        if( version == null ) {
            try {
                Directory.Delete( cachePath, true );
            } catch( Exception e ) {}
            return;
        }

        try {
            var dirs = Directory.GetDirectories( cachePath );
            foreach( var dir in dirs ) {
                // Both separators are checked so the current version's folder is kept on either
                // path style; with version v2, a folder ending in /v2 stays and one ending in /v1
                // is deleted.
                if( !DraranorString.EndsWith( dir, "/" + version )
                    && !DraranorString.EndsWith( dir, "\\" + version ) ) {
                    try {
                        Directory.Delete( dir, true );
                    } catch( Exception e ) {}
                }
            }

            // Files lying directly in the named directory belong to no version and are always
            // removed.
            var files = Directory.GetFiles(cachePath);
            foreach( var file in files ) {
                try {
                    File.Delete( file );
                } catch( Exception e ) {}
            }
        } catch( Exception e ) {}
    }

    public FileStream OpenWrite(string fileName, FileMode mode = FileMode.Create) {
        try {
            string dir = GetPath();
            Directory.CreateDirectory( dir );

            string path = dir + "/" + fileName;
            // FileShare.None blocks other opens of the file until the caller, who owns the stream,
            // disposes it.
            return new FileStream( path, mode, FileAccess.Write, FileShare.None );
        } catch( Exception e ) {}

        return null;
    }

    public void Store (string fileName, Persist.SaveDataHandler handler) {
        try {
            var path = GetPath();
            Directory.CreateDirectory( path );

            Persist.SaveDataToPath(path + "/" + fileName, handler, false);
        } catch( Exception e ) {}
    }

    public bool Load (string fileName, Persist.LoadDataHandler handler) {
        return Persist.LoadDataFromPath(GetPath() + "/" + fileName, handler, false);
    }
}
