// Stand-in for the product's shared view-model constants: MeldaRix.Client.ViewModels.Constants. The app imports the namespace; none of its members are used.
namespace MeldaRix.Client.ViewModels.Constants
{
}
