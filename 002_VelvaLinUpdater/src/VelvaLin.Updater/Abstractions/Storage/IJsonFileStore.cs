/*
 * Loads and saves a value of type T at a fixed file path.
 */
namespace VelvaLin.Updater.Abstractions;

public interface IJsonFileStore<T> where T : class, new()
{
    string FilePath { get; }

    T Load();
    void Save(T value);
}
