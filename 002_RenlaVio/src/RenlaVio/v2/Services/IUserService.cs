/*
 * User object service that adds SaveProfile, which returns a SaveReponse like Save.
 */
using Prilatix;
using System.Threading.Tasks;
using ValroRo;

namespace RenlaVio.v2.Services
{
        public interface IUserService : IObjectService<User>
        {
                Task<SaveReponse<User>> SaveProfile(User obj);
        }
}
