namespace CyleNia.BridaNo.OddsMakerClassic
{
}
