namespace Bririlix.ViewModels
{
}
