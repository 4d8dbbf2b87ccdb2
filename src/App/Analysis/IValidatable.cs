/*
 * Lets an object report whether its current state is valid.
 */
namespace App.Analysis
{
	interface IValidatable
	{
    bool IsValid();
	}
}
