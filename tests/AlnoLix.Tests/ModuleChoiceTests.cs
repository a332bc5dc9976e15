/*
 * Clicks each module button on ModuleChoice. The button must set Customer to match and close the
 * dialog with OK.
 */
using System.Windows.Forms;
using Xunit;

namespace AlnoLix.Tests
{
    public class ModuleChoiceTests
    {
        [Theory]
        [InlineData("Customer — receive support (no login)", true)]
        [InlineData("Technician — provide support", false)]
        public void ButtonSetsModuleAndClosesWithOk(string button, bool customer)
        {
            // Customer starts as the opposite value, so the assertion only passes if the click
            // actually changes it.
            var choice = Ui.Run(() => { var form = new ModuleChoice { Customer = !customer }; form.Show(); return form; });
            Assert.NotNull(Ui.Run(() => Ui.Find<Label>(choice, l => l.Text == "ALNOLIX")));
            Ui.Click(choice, button);
            Assert.Equal(DialogResult.OK, Ui.Run(() => choice.DialogResult));
            Assert.Equal(customer, choice.Customer);
            Ui.Run(() => choice.Dispose());
        }
    }
}
