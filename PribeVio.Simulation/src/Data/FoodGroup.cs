/*
 * Lists food groups; None is zero, so an unset FoodGroup reads as None.
 */
namespace PribeVio.Simulation.Data
{
    public enum FoodGroup { None, Fruit, Vegetable, Meat, Mushroom, Insect, Garden, Dairy, Bread }
}
