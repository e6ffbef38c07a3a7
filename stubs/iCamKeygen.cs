// Stand-in for the maker's licence key library, which can't be had here. It makes no key,
// so SoftwareLicensed always refuses and the licence check stays in force.
namespace Partial_Key_Verification_Lib
{
	public static class iCamKeygen
	{
		public static string generateKey(string seed)
		{
			return null;
		}
	}
}
