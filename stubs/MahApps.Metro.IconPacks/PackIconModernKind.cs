// Stand-in for MahApps.Metro.IconPacks.PackIconModernKind: the Modern icons the app shows.
namespace MahApps.Metro.IconPacks
{
	public enum PackIconModernKind
	{
		Check,
		QuestionCircle,
		Warning,
		Information,
	}
}
