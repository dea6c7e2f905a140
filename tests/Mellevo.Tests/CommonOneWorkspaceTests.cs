using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneWorkspaceTests
    {
        [Fact]
        public void AConvertedValueWriteIsToldOnceAndASourceChangeIsPassedOn()
        {
            var source = new ValueContext<int>(1, false);
            IEditContext edit = new ConversionContext<int, string>(source, false, int.Parse, x => x.ToString());
            var told = new List<object>();
            edit.ValueChangeStream.Subscribe(told.Add);

            edit.Value = "5";
            source.Value = 7;

            Assert.Equal(new object[] { "5", "7" }, told);
        }
    }
}
