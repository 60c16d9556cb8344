/*
 * Names seven platform targets: Android, iOS, Mobile and four WinPhone versions.
 */
namespace Xamarin.Components
{
	public enum ComponentTarget
	{
		Android,
		iOS,
		Mobile,
		WinPhone_7_0,
		WinPhone_7_1,
		WinPhone_8_0,
		WinPhone_8_1,
	}
}
