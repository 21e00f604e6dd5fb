namespace CyleNia.Extensions
{
    /// <summary>
    /// One of the objects an extension's GetExtensions(object mainProgram) returns. The program
    /// calls MainInit once, after its main window exists, so the extension can add its menu
    /// items, register its window types and set its hooks.
    /// </summary>
    public interface IMainInit
    {
        void MainInit();
    }
}
