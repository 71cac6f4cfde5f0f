namespace RenlaVio.v2.Dialogs
{
}
