namespace CyleNia.ZenbeLio
{
}
