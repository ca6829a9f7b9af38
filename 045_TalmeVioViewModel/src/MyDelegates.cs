namespace TalmeVio.ViewModel
{
}
