namespace TalmeVio.Data.Dorrilia
{}
