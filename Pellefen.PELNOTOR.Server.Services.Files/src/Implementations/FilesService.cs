/*
 * Manages stored files by pairing a repository record with a file body that FileStreamProvider
 * keeps under the record's Guid. Upload hashes the stream, writes the body, then saves the record
 * with its hash inside a database transaction. On failure it rolls back and removes the written
 * body. Download re-hashes the stored body and rejects it on a mismatch. Deletes remove records
 * before bodies.
 */
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Common.Providers;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Files;
using Pellefen.PELNOTOR.Server.Data.DTO.Files;
using Pellefen.PELNOTOR.Server.Models.Files;
using Pellefen.PELNOTOR.Server.Services.Files.Helpers;
using Pellefen.PELNOTOR.Server.Services.Files.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.Files.Implementations;

public class FilesService : IFilesService
{
    private readonly IFilesRepository _filesRepository;

    private readonly IDataBaseAccess _database;

    private readonly ILogger<IFilesService> _logger;

    private readonly FileStreamProvider fileStreamProvider;

    public FilesService(IFilesRepository filesRepository, IDataBaseAccess database, ILogger<IFilesService> logger)
    {
        _filesRepository = filesRepository;
        _database = database;
        _logger = logger;
        fileStreamProvider = new FileStreamProvider();
    }

    public async Task<int> GetCount()
    {
        return await _filesRepository.GetCount();
    }

    public async Task<IEnumerable<TaskFile>> GetFiles(int limit = 10, int offset = 0)
    {
        // The repository result is materialized first; the Select mapping each DTO to a TaskFile
        // stays lazy and runs when the caller enumerates.
        return (await _filesRepository.GetFiles(limit, offset))
            .ToList()
            .Select(file => file.ToEntity());
    }

    public async Task<TaskFile> UploadFile(Stream stream, string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            throw new ArgumentException("Имя файла не может быть пустым", nameof(fileName));
        }

        // This Guid names both the stored body and the record, so later reads and deletes find
        // both by it.
        Guid fileId = Guid.NewGuid();
        

        // Type keeps the dot, e.g. "report.pdf" gives ".pdf".
        var model = new TaskFile() {Name = fileName, Type = Path.GetExtension(fileName)};

        await _database.BeginTransactionAsync();
        
        try
        {
            // Hash is taken before writing; the helper restores the stream position so the write
            // sees the same data. A stream that cannot seek is first read into memory, so that both
            // see it.
            if (!stream.CanSeek)
            {
                var buffered = new MemoryStream();
                await stream.CopyToAsync(buffered);
                buffered.Position = 0;
                stream = buffered;
            }

            string hash = await FileHashHelper.CalculateFileHashAsync(stream);

            await fileStreamProvider.WriteAsync($"{fileId}", stream);

            // Set only after the body is written, in local server time.
            model.CreateAt = DateTime.Now;
        
            FileDto dto = model.ToDto(fileId);
            dto.Hash = hash;
        
            await _filesRepository.SaveFile(dto);    
            
            await _database.CommitTransactionAsync();

            return dto.ToEntity();
        }
        catch
        {
            // Rollback undoes the record if SaveFile ran; the body is then removed by name, since
            // the failure may have come after it was written.
            await _database.RollbackTransactionAsync();

            _logger.LogWarning("Не удалось загрузить файл.");

            fileStreamProvider.DeleteFile($"{fileId}");

            throw;
        }
    }

    public async Task<Stream> DownloadFile(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Values with null GUIDs are not allowed");
        }

        var record = await _filesRepository.GetFileById(id);

        if (record == null)
        {
            throw new ArgumentException($"Record with id {id} not found");
        }

        Stream stream = await fileStreamProvider.ReadAsync($"{record.Id}");

        // The helper restores the stream's position after hashing, so the caller gets the stream
        // where ReadAsync left it.
        string? hash = await FileHashHelper.CalculateFileHashAsync(stream);

        if (hash != record.Hash)
        {
            // Disposed here because the caller never receives it; on success the caller owns the
            // returned stream.
            await stream.DisposeAsync();
            throw new FileLoadException("File hash does not match");
        }

        return stream;
    }

    public async Task DeleteFile(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Values with null GUIDs are not allowed");
        }

        FileDto? existed = await _filesRepository.GetFileById(id);

        if (existed == null)
        {
            throw new ArgumentException($"File record with id {id} not found");
        }

        // Not transactional: the record is gone before the body is deleted, so a failed body
        // deletion surfaces as an IOException naming the file.
        await _filesRepository.DeleteFile(id);
        
        try
        {
            fileStreamProvider.DeleteFile(id.ToString());
        }
        catch
        {
            throw new IOException($"Failed to delete file {existed.Name} | {existed.Id}");
        }
    }

    public async Task DeleteFiles(IEnumerable<Guid> fileIds)
    {
        var files = fileIds.ToList();

        // Only an empty list is rejected; the entries themselves are passed on unchecked.
        if (files.Count == 0)
        {
            throw new ArgumentException("Values with null GUIDs are not allowed");
        }

        await _filesRepository.DeleteFiles(files);
        // Each body is deleted separately; failures are logged and skipped, so the rest still go
        // and nothing is thrown, unlike DeleteFile.
        foreach (var file in files)
        {
            try
            {
                fileStreamProvider.DeleteFile(file.ToString());
            }
            catch
            {
                _logger.LogWarning($"Failed to delete file {file}");
            }
        }
    }

    public async Task<TaskFile?> GetFileById(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Values with null GUIDs are not allowed");
        }

        var file = await _filesRepository.GetFileById(id);

        // Returns null for a missing record instead of throwing, unlike DownloadFile and
        // DeleteFile.
        return file == null ? null : file.ToEntity();
    }
}
