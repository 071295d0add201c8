/*
 * Holds read-only interface labels. Each property reads its text from the string pool by a fixed
 * index on every get, and nothing is cached. The properties named UiText4, UiText7 and UiText9
 * follow the same pattern; their texts are known only through the pool.
 */
namespace Notifications
{
	public static class UiTexts
	{
		public static string StartClean {
			get {
				return StringPool.ReadPooledString(59698);
			}
		}
		public static string StartScan {
			get {
				return StringPool.ReadPooledString(59719);
			}
		}
		public static string ShowMainApplication {
			get {
				return StringPool.ReadPooledString(59738);
			}
		}
		public static string UiText4 {
			get {
				return StringPool.ReadPooledString(59835);
			}
		}
		public static string SelectAutoCleanupPlugin {
			get {
				return StringPool.ReadPooledString(59880);
			}
		}
		public static string SelectUninstallerPlugin {
			get {
				return StringPool.ReadPooledString(59929);
			}
		}
		public static string UiText7 {
			get {
				return StringPool.ReadPooledString(59976);
			}
		}
		public static string ActivateProduct {
			get {
				return StringPool.ReadPooledString(60027);
			}
		}
		public static string UiText9 {
			get {
				return StringPool.ReadPooledString(60070);
			}
		}
	}
}
