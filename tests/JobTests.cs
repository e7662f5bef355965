/*
 * Integration tests that write small XPS packages into a per-test temporary folder, run the built
 * zjobvalidator.dll under dotnet, and check its exit code, its printed output, the four bytes it
 * sends over a Unix domain socket named after its file argument, and that the file is gone
 * afterwards. Dispose removes the whole folder recursively.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Runs the built program on a spooled XPS file as the pipeline does, listening on its pipe first.
/// </summary>
public class JobTests : IDisposable
{
    private const string FixedPageType = "application/vnd.ms-package.xps-fixedpage+xml";
    private const string Xps = "http://schemas.microsoft.com/xps/2005/06";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh temporary
    /// subdirectory.
    /// </summary>
    private readonly string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "job1.xps");

    public void Dispose()
    {
        Directory.Delete(Path.GetDirectoryName(file), true);
    }

    /* A FixedDocument with one FixedPage, and when sequence is set the FixedDocumentSequence
       start part that the package's fixedrepresentation relationship targets. */
    private void WriteXps(string pageType, bool sequence)
    {
        // Disposing the package at the end of the using block writes the parts to disk before the
        // program opens the file.
        using (Package package = Package.Open(file, FileMode.Create))
        {
            AddPart(package, "/Documents/1/Pages/1.fpage", pageType,
                "<FixedPage xmlns=\"" + Xps + "\" Width=\"816\" Height=\"1056\" />");
            AddPart(package, "/Documents/1/FixedDocument.fdoc", "application/vnd.ms-package.xps-fixeddocument+xml",
                "<FixedDocument xmlns=\"" + Xps + "\"><PageContent Source=\"Pages/1.fpage\" /></FixedDocument>");
            // Without the relationship the package has no start part, which the "no fixed document
            // sequence" case relies on.
            if (sequence)
            {
                Uri start = AddPart(package, "/FixedDocumentSequence.fdseq", "application/vnd.ms-package.xps-fixeddocumentsequence+xml",
                    "<FixedDocumentSequence xmlns=\"" + Xps + "\"><DocumentReference Source=\"Documents/1/FixedDocument.fdoc\" /></FixedDocumentSequence>");
                package.CreateRelationship(start, TargetMode.Internal, Xps + "/fixedrepresentation");
            }
        }
    }

    private static Uri AddPart(Package package, string name, string contentType, string xml)
    {
        Uri uri = new Uri(name, UriKind.Relative);
        using (StreamWriter writer = new StreamWriter(package.CreatePart(uri, contentType).GetStream()))
            writer.Write(xml);
        return uri;
    }

    /* Runs in the file's folder. Returns the exit code, what the program printed and the bytes its
       pipe got (none when listen is not set). */
    private (int ExitCode, string Output, byte[] Received) Run(string fileName, bool listen)
    {
        using (Socket listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
        {
            if (listen)
            {
                // The leading NUL puts the name in Linux's abstract socket namespace, so no socket
                // file is created. The name must equal the argument exactly, so relative and
                // absolute names give different sockets. Binding happens before the process starts
                // so its connection can queue.
                listener.Bind(new UnixDomainSocketEndPoint("\0" + fileName));
                listener.Listen();
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(file) };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "zjobvalidator.dll"));
            if (fileName != null)
                start.ArgumentList.Add(fileName);
            using (Process process = Process.Start(start))
            {
                // Reading standard output to the end before WaitForExit keeps a full output pipe
                // from blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                MemoryStream received = new MemoryStream();
                // The connection is accepted only after the process exits, so it waits in the
                // backlog. Poll(0) reports it without blocking; with no connection, Received stays
                // empty.
                if (listen && listener.Poll(0, SelectMode.SelectRead))
                    new NetworkStream(listener.Accept(), true).CopyTo(received);
                return (process.ExitCode, output, received.ToArray());
            }
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ValidJobPasses(bool relativeName)
    {
        WriteXps(FixedPageType, true);
        var result = Run(relativeName ? Path.GetFileName(file) : file, true);
        // A valid job sends four zero bytes.
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, result.Received);
        Assert.False(File.Exists(file));
        Assert.Equal(0, result.ExitCode);
    }

    [Theory]
    [InlineData("page typed text/xml")]
    [InlineData("not a package")]
    [InlineData("no fixed document sequence")]
    public void RejectedJobFails(string fault)
    {
        // For example, "page typed text/xml" calls WriteXps("text/xml", true), and "no fixed
        // document sequence" calls WriteXps(FixedPageType, false).
        if (fault == "not a package")
            File.WriteAllText(file, "not a zip package");
        else
            WriteXps(fault == "page typed text/xml" ? "text/xml" : FixedPageType, fault != "no fixed document sequence");
        var result = Run(file, true);
        // A rejected job sends four 255 bytes. The exit code is not checked here.
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, result.Received);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void FileIsDeletedWithNobodyListening()
    {
        WriteXps(FixedPageType, true);
        // With no listener, the job still exits with 0 and the file is still deleted.
        Assert.Equal(0, Run(file, false).ExitCode);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void NoArgumentPrintsUsage()
    {
        var result = Run(null, false);
        Assert.Contains("Usage : zjobvalidator 'Xpsfile'", result.Output);
        Assert.Equal(0, result.ExitCode);
    }
}
