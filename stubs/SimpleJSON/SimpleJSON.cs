// Stand-in for SimpleJSON (a JSON node tree): the program imports the namespace
// (`using SimpleJSON;` in SettingsScenes.cs and SettingsWarehouse.cs) and uses nothing from it.
namespace SimpleJSON
{
}
