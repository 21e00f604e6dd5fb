/*
 * Contract for a type that receives odds maker settings as a memento through a single setter.
 */
namespace CyleNia.TIProGUI.OddsMaker
{
    public interface IHoldOddsMakerConfig
    {
        void SetOddsMakerSettings(OddsMakerConfiguration.OddsMakerConfigMemento oddsMakerSettings);
    }
}
