namespace LorroMex.Core.Log
{
}
