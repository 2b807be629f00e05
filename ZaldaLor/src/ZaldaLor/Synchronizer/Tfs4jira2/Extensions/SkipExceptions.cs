/*
 * Wraps a sequence so each step arrives as an Either: the element on success, or the exception
 * thrown while advancing to it. The caller can then keep iterating past failures, and the
 * enumerator is disposed when iteration ends.
 */
using System.Collections.Generic;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Extensions;
public static class SkipExceptions
{
    public static IEnumerable<Either<System.Exception, T>> CatchExceptions<T>(this IEnumerable<T> src)
    {
        using var enumerator = src.GetEnumerator();
        
        bool nextInvocation = true;
        do
        {
            Either<System.Exception, T> result;
            try
            {
                nextInvocation = enumerator.MoveNext();
                // In a do-while, continue jumps to the condition, so the end of the sequence stops
                // without yielding. After an exception, nextInvocation keeps its earlier true
                // value, so MoveNext is tried again.
                if (!nextInvocation) continue;
                result = enumerator.Current;
            }
            catch (System.Exception e)
            {
                result = e;
            }

            yield return result;
        }
        while (nextInvocation);
    }
}
