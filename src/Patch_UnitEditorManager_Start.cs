namespace CalviLor
{
}
