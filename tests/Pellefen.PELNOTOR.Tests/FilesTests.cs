/*
 * Covers the file service end to end: uploading a named stream, listing it, downloading it, and
 * deleting it. Each stored file is kept on disk as an entry named by its id under FilesStorage in
 * the working directory. Overwriting that entry behind the service's back shows that a download
 * checks the content against what was recorded at upload. The second test covers the inputs that
 * are refused.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Services.Files.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class FilesTests
{
    [Fact]
    public async Task A_file_is_uploaded_listed_downloaded_with_its_hash_checked_and_deleted()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var files = scope.Get<IFilesService>();
        var content = Encoding.UTF8.GetBytes("<DisplayMode Mask=\"0F\" Delay=\"5\" />");

        // Copies the returned stream into memory so whole byte arrays can be compared; await using
        // disposes the service's stream before the bytes are returned.
        async Task<byte[]> Download(Guid fileId)
        {
            await using var stream = await files.DownloadFile(fileId);
            var copy = new MemoryStream();
            await stream!.CopyToAsync(copy);
            return copy.ToArray();
        }

        var uploaded = await files.UploadFile(new MemoryStream(content), "mode.xml");
        var id = uploaded.Id!.Value;
        // The type is taken from the name's extension, dot included.
        Assert.Equal(".xml", uploaded.Type);
        // The current count is passed to GetFiles so the listing covers as many entries as there
        // are files, and the new id must be among them.
        Assert.Contains(await files.GetFiles(await files.GetCount()), f => f.Id == id);

        Assert.Equal(content, await Download(id));

        // A stream that cannot seek, as a request body, is stored whole under its hash.
        var packed = new MemoryStream();
        // leaveOpen true keeps packed usable after the compressor is disposed, and disposing it
        // writes the gzip trailer so packed holds a complete stream.
        using (var zip = new GZipStream(packed, CompressionMode.Compress, true))
            zip.Write(content);
        packed.Position = 0;
        // A GZipStream in decompress mode reports CanSeek false, so the upload can neither rewind
        // it nor ask its length.
        var unseekable = await files.UploadFile(new GZipStream(packed, CompressionMode.Decompress), "mode.xml");
        Assert.Equal(content, await Download(unseekable.Id!.Value));
        await files.DeleteFile(unseekable.Id!.Value);

        // The stored bytes are changed without the service, so the next download must find a
        // mismatch and throw FileLoadException.
        await File.WriteAllTextAsync(Path.Combine("FilesStorage", id.ToString()), "changed on disk");
        await Assert.ThrowsAsync<FileLoadException>(() => files.DownloadFile(id));

        await files.DeleteFile(id);
        Assert.Null(await files.GetFileById(id));
        Assert.False(File.Exists(Path.Combine("FilesStorage", id.ToString())));
        // Deleting an id that is no longer known throws, so a second delete is not a silent no-op.
        await Assert.ThrowsAsync<ArgumentException>(() => files.DeleteFile(id));
    }

    [Fact]
    public async Task A_file_without_a_name_is_refused()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var files = scope.Get<IFilesService>();

        await Assert.ThrowsAsync<ArgumentException>(() => files.UploadFile(new MemoryStream([1]), ""));
        // An unknown id on download also throws ArgumentException rather than returning null.
        await Assert.ThrowsAsync<ArgumentException>(() => files.DownloadFile(Guid.NewGuid()));
    }
}
