namespace Zennorio.Translation2
{
	/// <summary>
	/// Implement this interface and <see cref="Translation.Current.Subscribe"/> to your instance to get notifications
	/// when <see cref="Translation.Current.Language"/> is about to change or after it has changed.
	/// </summary>
	public interface ITranslationChangeHandler
	{
		/// <summary>
		/// Invoked when your handler subscribes to <see cref="Translation.Current.Language"/> and it is about to change.
		/// </summary>
		void BeforeLanguageChange();

		/// <summary>
		/// Invoked when your handler subscribes to <see cref="Translation.Current.Language"/> and it has changed.
		/// </summary>
		void AfterLanguageChange();

	} // public interface ITranslationChangeHandler
} // namespace Zennorio.Translation2
