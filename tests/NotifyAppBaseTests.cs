/*
 * Checks the two NotifyAppBase building blocks: ViewModelBase.Set raising PropertyChanged only
 * when the value really changes, and RelayCommand running its action only when its can-execute
 * test allows.
 */
using System.Collections.Generic;
using NotifyAppBase;
using Xunit;

namespace fenvoZo.Tests
{
    public class NotifyAppBaseTests
    {
        /// <summary>
        /// Minimal view model whose setter passes its backing field by ref to Set.
        /// </summary>
        class Item : ViewModelBase
        {
            string _Name;
            public string Name { get => _Name; set => Set(ref _Name, value, nameof(Name)); }
        }

        [Fact]
        public void Set_NotifiesOnlyWhenTheValueChanges()
        {
            var item = new Item();
            var changed = new List<string>();
            item.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            item.Name = "a";
            item.Name = "a";

            Assert.Equal("a", item.Name);
            Assert.Equal(new[] { "Name" }, changed);
        }

        [Fact]
        public void RelayCommand_RunsOnlyWhenCanExecuteAllows()
        {
            var runs = 0;
            var allowed = false;
            var command = new RelayCommand(() => runs++, () => allowed);
            command.Execute(null);
            allowed = true;
            command.Execute(null);
            // Without a can-execute function the command always runs, giving the second of the two
            // counted runs after the blocked first call.
            new RelayCommand(() => runs++).Execute(null);

            var values = new List<int>();
            var typed = new RelayCommand<int>(values.Add, x => x > 0);
            typed.Execute(-1);
            typed.Execute(2);

            Assert.Equal(2, runs);
            Assert.Equal(new[] { 2 }, values);
        }
    }
}
