/*
 * Checks two utility rules without starting the app: the hex extension methods GetBytes and
 * ToHexString, and AsyncHelper.SelectMany, which gathers the results of callback-style calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileThinClient.Abstraction.Common;
using MobileThinClient.Abstraction.Util;
using Xunit;

namespace MobileThinClient.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ByteConverterReadsHexOfEitherCaseAndRefusesBadDigits()
        {
            Assert.Equal(new byte[] { 0xC0, 0xAB, 0x0F }, "c0Ab0f".GetBytes());
            // Hex is read in either case but always written back in upper case.
            Assert.Equal("C0AB0F", "c0Ab0f".GetBytes().ToHexString());
            // A null string gives no bytes instead of throwing.
            Assert.Empty(((string)null).GetBytes());
            // An odd number of digits, a non-hex letter and a non-ASCII letter are each refused
            // with ArgumentException.
            Assert.Throws<ArgumentException>(() => "C0A".GetBytes());
            Assert.Throws<ArgumentException>(() => "C0AG".GetBytes());
            Assert.Throws<ArgumentException>(() => "C0\u0141A".GetBytes());
        }

        [Fact]
        public void SelectManyGathersInSourceOrderOnceAllHaveCalledBack()
        {
            var callbacks = new List<Action<IEnumerable<int>>>();
            IEnumerable<int> gathered = null;
            AsyncHelper.SelectMany(new[] { 1, 2 }, (int source, Action<IEnumerable<int>> callback) => callbacks.Add(callback),
                (IEnumerable<int> all) => gathered = all, ex => throw ex);
            // The second source answers first, and nothing is gathered until every source has
            // called back.
            callbacks[1](new[] { 20, 21 });
            Assert.Null(gathered);
            callbacks[0](new[] { 10 });
            // Results follow the order of the sources, not the order of the callbacks.
            Assert.Equal(new[] { 10, 20, 21 }, gathered);

            AsyncHelper.SelectMany(new int[0], (int source, Action<IEnumerable<int>> callback) => { }, (IEnumerable<int> all) => gathered = all, ex => throw ex);
            // With no sources the completion runs at once with an empty result.
            Assert.Empty(gathered);

            Exception failure = null;
            AsyncHelper.SelectMany(new[] { 1 }, (int source, Action<IEnumerable<int>> callback) => throw new InvalidOperationException(),
                (IEnumerable<int> all) => { }, ex => failure = ex);
            // An exception thrown by the selector reaches the error handler instead of the caller.
            Assert.IsType<InvalidOperationException>(failure);
        }
    }
}
