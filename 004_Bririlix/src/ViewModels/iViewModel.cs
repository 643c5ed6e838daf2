namespace Bririlix.ViewModels
{
    /// <summary>
    /// A screen or dialog model: content is loaded when it is shown and unloaded when it is left.
    /// </summary>
    public interface iViewModel
    {
        void LoadContent();

        void UnloadContent();
    }
}
