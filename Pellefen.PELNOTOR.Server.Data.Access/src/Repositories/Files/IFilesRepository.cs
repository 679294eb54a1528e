/*
 * Contract for file records: count, paged listing defaulting to ten per page, lookup by Id, save,
 * and single or bulk delete.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Files;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.Files;

public interface IFilesRepository
{
    Task<int> GetCount();
    Task<IEnumerable<FileDto>> GetFiles(int limit = 10, int offset = 0);
    Task DeleteFile(Guid id);
    Task DeleteFiles(IEnumerable<Guid> fileIds);
    Task<FileDto?> GetFileById(Guid id);
    Task<FileDto> SaveFile(FileDto dto);
}
