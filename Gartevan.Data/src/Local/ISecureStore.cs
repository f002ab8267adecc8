namespace Gartevan.Data.Local;

/// <summary>Per-user protected blobs, one per name. A missing name reads as null.</summary>
public interface ISecureStore
{
    Task<byte[]?> ReadAsync(string name, CancellationToken cancellationToken = default);
    Task WriteAsync(string name, byte[] data, CancellationToken cancellationToken = default);
    Task DeleteAsync(string name, CancellationToken cancellationToken = default);
}
