namespace Selronix.RestCom
{
}
