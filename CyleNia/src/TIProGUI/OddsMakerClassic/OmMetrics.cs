namespace CyleNia.TIProGUI.OddsMakerClassic
{
}
