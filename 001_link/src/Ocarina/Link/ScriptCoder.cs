namespace Ocarina.Plugin
{
	/// <summary>
	/// Codeur chargé depuis la dll SCRIPT du fichier cxml : le premier type de la dll l'implémente.
	/// GiveMeCode lance le script nommé (celui du cxml, stripadress) sur une valeur et rend le code
	/// en bits ("0"/"1"), toujours de la même longueur ; il lève une exception si la valeur ne tient pas.
	/// </summary>
	public interface ScriptCoder
	{
		string GiveMeCode(string nom, string valeur, string adresse);
	}
}
