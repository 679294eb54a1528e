/*
 * Contract for file storage: counting and paging file records, uploading, downloading, fetching
 * one record by id, and deleting one or many files.
 */
using System.Collections;
using Pellefen.PELNOTOR.Server.Models.Files;

namespace Pellefen.PELNOTOR.Server.Services.Files.Interfaces;

public interface IFilesService
{
    Task<int> GetCount();

    Task<IEnumerable<TaskFile>> GetFiles(int limit = 10, int offset = 0);

    Task<TaskFile> UploadFile(Stream stream, string fileName);

    Task<Stream?> DownloadFile(Guid id);

    Task DeleteFile(Guid id);

    Task DeleteFiles(IEnumerable<Guid> fileIds);

    Task<TaskFile?> GetFileById(Guid id);
}
