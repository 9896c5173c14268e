/*
 * Guard extensions that return the Int32 unchanged when it satisfies a sign rule. Otherwise they
 * throw an Exception whose message is formatted from the caller's format and arguments, so they
 * can be chained inline.
 */
using System;

namespace WelvaLix.MessageMediationActivityLibrary
{
	public static class Int32Extension
	{
		public static Int32 MustBeZero(this Int32 integer, string format, params object[] args)
		{
			if (integer != 0)
				throw new Exception(string.Format(format, args));
			return integer;
		}

		public static Int32 MustBePositive(this Int32 integer, string format, params object[] args)
		{
			// Zero fails here, whereas MustBePositiveOrZero accepts it.
			if (integer <= 0)
				throw new Exception(string.Format(format, args));
			return integer;
		}

		public static Int32 MustBeNegative(this Int32 integer, string format, params object[] args)
		{
			if (integer >= 0)
				throw new Exception(string.Format(format, args));
			return integer;
		}

		public static Int32 MustBePositiveOrZero(this Int32 integer, string format, params object[] args)
		{
			if (integer < 0)
				throw new Exception(string.Format(format, args));
			return integer;
		}
	}

}
