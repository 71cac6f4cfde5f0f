namespace RenlaVio
{
}
