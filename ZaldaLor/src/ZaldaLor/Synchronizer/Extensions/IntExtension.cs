/*
 * Formats an int as an English ordinal such as 1st, 22nd, 103rd or 11th.
 */
namespace ZaldaLor.Synchronizer.Extensions
{
    public static class IntExtension
    {
        public static string DisplayOrdinalNumberWithSuffix(this int number)
        {
            // A tens digit of 1 covers numbers ending in 11 to 19. For 112: 112/10 = 11 and 11%10
            // = 1, so it gives "112th", not "112nd".
            var isTeenNumber = number / 10 % 10 == 1;

            if (isTeenNumber)
            {
                return $"{number}th";
            }

            switch (number % 10)
            {
                case 1:
                    return $"{number}st";
                case 2:
                    return $"{number}nd";
                case 3:
                    return $"{number}rd";
                default:
                    return $"{number}th";
            }
        }
    }
}
