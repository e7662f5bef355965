/*
 * Validates an XPS package named on the command line and reports the outcome over a named pipe.
 * Main opens the file through FileHandler's kernel32 wrappers and wraps the handle in a read-only
 * FileStream. It then checks each part whose extension is in a lookup table against its expected
 * content type, and finally builds an XpsDocument and loads its fixed document sequence. Any
 * exception in that sequence sets the four result bytes to 255, while success leaves them zero.
 * The bytes go to a pipe named after the file's last path segment, and the file is deleted
 * afterward either way.
 */
using System;
using System.Collections.Specialized;

partial class FileHandler
{
    /* constants from winbase.h and winnt.h */
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const UInt32 OPEN_EXISTING = 3;
    /// <summary>
    /// Set by Open and used by Handle and Close, so Close needs a prior Open.
    /// </summary>
    private Microsoft.Win32.SafeHandles.SafeFileHandle handle;

    /* Imports from kernel32 */
    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
    static extern int DeleteFile(
        string FileName);

    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
        string FileName,
        uint DesiredAccess,
        uint ShareMode,
        uint SecurityAttributes,
        uint CreationDisposition,
        uint FlagsAndAttributes,
        int hTemplateFile);

    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
    static unsafe extern bool ReadFile(
        Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
        void* pBuffer,
        int NumberOfBytesToRead,
        int* pNumberOfBytesRead,
        int Overlapped);   // must be null if hFile was opened normally

    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
    static unsafe extern bool WriteFile(
        Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
        void* pBuffer,
        int NumberOfBytesToWrite,
        int* pNumberOfBytesWritten,
        int Overlapped);

    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
    static extern bool CloseHandle(
        int hObject);

    public Microsoft.Win32.SafeHandles.SafeFileHandle Handle
    {
        get
        {
            return handle;
        }
    }

    public bool Open(string FileName)
    {
        // Share mode 0 opens the file exclusively, and OPEN_EXISTING makes the call fail rather
        // than create a missing file. The same call opens the pipe, which must already exist.
        handle = CreateFile(FileName, GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING, 0, 0);
        // A failed open still stores the invalid handle and only reports false.
        return !handle.IsInvalid;
    }

    public int Delete(string fName)
    {
        return DeleteFile(fName);
    }

    public void Close()
    {
        handle.Close();
    }
}

public class zjobvalidator
{
    /* This is the entry point for this application                                                 */
    [STAThread]
    static int Main(string[] args)
    {
        int retVal = 0;
        string fileName;
        // Local-machine pipe namespace prefix, which the file name is appended to.
        string pipeName = "\\\\.\\pipe\\";
        byte[] result = new byte[4];
        // StringDictionary lowercases keys, so extension lookups ignore case.
        StringDictionary uriTypes = new StringDictionary();

        // Required Uri Content-Type List
        uriTypes.Add("fpage", "application/vnd.ms-package.xps-fixedpage+xml");
        uriTypes.Add("fdoc", "application/vnd.ms-package.xps-fixeddocument+xml");
        uriTypes.Add("fdseq", "application/vnd.ms-package.xps-fixeddocumentsequence+xml");
        uriTypes.Add("jpeg", "image/jpeg");
        uriTypes.Add("jpg", "image/jpeg");
        uriTypes.Add("png", "image/png");
        uriTypes.Add("rels", "application/vnd.openxmlformats-package.relationships+xml");
        uriTypes.Add("xaml", "application/xml");
        uriTypes.Add("struct", "application/vnd.ms-package.xps-documentstructure+xml");
        uriTypes.Add("frag", "application/vnd.ms-package.xps-storyfragments+xml");
        uriTypes.Add("odttf", "application/vnd.ms-package.obfuscated-opentype");
        uriTypes.Add("tif", "image/tiff");
        uriTypes.Add("wdp", "image/vnd.ms-photo");
        uriTypes.Add("ttf", "application/vnd.ms-opentype");
        uriTypes.Add("cer", "application/vnd.openxmlformats-package.digital-signature-certificate");
        uriTypes.Add("psdsor", "application/vnd.openxmlformats-package.digital-signature-origin");
        uriTypes.Add("psdsxs", "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
        uriTypes.Add("icc", "application/vnd.ms-color.iccprofile");
        try
        {
            // With no arguments this throws, prints usage and returns 0 without touching a pipe.
            fileName = args[0];
        }
        catch (Exception e)
        {
            System.Console.Out.WriteLine(e.Message);
            System.Console.Out.WriteLine("Usage : zjobvalidator 'Xpsfile'\n");
            return retVal;
        }

        result[0]=result[1]=result[2]=result[3]=0;
        // For example, C:\jobs\a.xps yields \\.\pipe\a.xps. Without a backslash, LastIndexOf gives
        // -1, so the whole name is used.
        pipeName += fileName.Substring(fileName.LastIndexOf('\\') + 1);

        FileHandler f = new FileHandler();
        // The result is ignored. An invalid handle makes the FileStream constructor throw inside
        // the try, which reports failure.
        f.Open(fileName);

        try
        {
            System.IO.FileStream fileStream = new System.IO.FileStream(f.Handle, System.IO.FileAccess.Read);
            System.IO.Packaging.Package package = System.IO.Packaging.Package.Open(fileStream,
                System.IO.FileMode.Open, System.IO.FileAccess.Read);

            // Verify Parts Content Type
            {
                string uri, ext, type;
                System.Collections.IEnumerator partEnum = package.GetParts().GetEnumerator();
                while (partEnum.MoveNext())
                {
                    uri = ((System.IO.Packaging.PackagePart)partEnum.Current).Uri.ToString();
                    // For example, /Documents/1/Pages/1.fpage gives fpage.
                    ext = uri.Substring(uri.LastIndexOf('.')+1);
                    // Extensions not in the table return null and are skipped.
                    type = uriTypes[ext];
                    if (type != null)
                    {
                        // Ordinal string equality, so the content type must match exactly.
                        if (((System.IO.Packaging.PackagePart)partEnum.Current).ContentType != type)
                            throw new System.Exception("Invalid Content Type.");
                    }
                }
            }

            Uri fileURI = new Uri(System.IO.Path.GetFullPath(fileName));
            System.Windows.Xps.Packaging.XpsDocument xpsd = new System.Windows.Xps.Packaging.XpsDocument(package, System.IO.Packaging.CompressionOption.NotCompressed, fileName);

            // Registers the already-open package under the file's URI so XPS loading resolves it
            // instead of reopening the file.
            System.IO.Packaging.PackageStore.AddPackage(fileURI, package);

            // Opening a document
            {
                System.Windows.Xps.XpsDocumentReader reader = xpsd.FixedDocumentSequenceReader;
                // Loading the sequence parses the document, and any parse failure throws to the
                // catch below.
                System.Windows.Documents.FixedDocumentSequence fixedDocSequence = xpsd.GetFixedDocumentSequence();
            }

            result[0]=result[1]=result[2]=result[3]=0;
        }
        catch (System.Exception)
        {
            result[0]=result[1]=result[2]=result[3]=255;
        }
        // Releases the exclusive handle, which would otherwise make the later DeleteFile fail with
        // a sharing violation.
        f.Close();

        FileHandler p = new FileHandler();
        // If no process has created the pipe, the result is silently dropped.
        if(p.Open(pipeName)==true)
        {
            p.Write(result, 0 , 4);
            p.Close();
        }
        // Deletion is attempted whether validation passed or failed, and its return value is
        // ignored.
        p.Delete(fileName);
        // Always returns 0, so the validation outcome is reported only through the pipe.
        return retVal;
    }
    public void Run()
    {
        ;
    }
}
