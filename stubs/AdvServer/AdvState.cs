// Stand-in for the backend server, which can't be had: its accounts, tokens, fuel, coupons and
// registrations, in memory and seeded from seed.json, under the rules of ../shared/protocol.md.
using System.Security.Cryptography;
using System.Text.Json;
using adv.srv.api;

namespace AdvServer;

public sealed class AdvUser
{
    public long Id { get; init; }

    public string Login { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    public long Fuel { get; set; }

    public TrainerMode Mode { get; set; } = TrainerMode.TmLight;

    public List<FuelRequestInfo> Requests { get; } = new();

    public List<CouponInfo> Coupons { get; } = new();
}

public sealed class AdvState
{
    private readonly object _sync = new();
    private readonly List<AdvUser> _users = new();
    private readonly Dictionary<string, int> _coupons = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _usedCoupons = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AdvUser> _uokens = new();
    private readonly Dictionary<string, AdvUser> _wokens = new();
    private readonly Dictionary<string, Registration> _registrations = new();

    public static AdvState Load(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)!;
        var state = new AdvState();
        foreach (var user in seed.Users)
        {
            state.AddUser(user.Login, user.Password, user.Fuel);
        }

        foreach (var coupon in seed.Coupons)
        {
            state._coupons[coupon.Code] = coupon.Fuel;
        }

        return state;
    }

    public string? IssueUoken(string login, string password)
    {
        lock (_sync)
        {
            var user = _users.FirstOrDefault(u => u.Login == login && u.Password == password);
            return user is null ? null : NewToken(_uokens, user);
        }
    }

    public (string Woken, AdvUser User)? IssueWoken(string uoken)
    {
        lock (_sync)
        {
            return _uokens.TryGetValue(uoken, out var user) ? (NewToken(_wokens, user), user) : null;
        }
    }

    public AdvUser? FindByWoken(string? woken)
    {
        lock (_sync)
        {
            return woken is not null && _wokens.TryGetValue(woken, out var user) ? user : null;
        }
    }

    /// <summary>Null when the login is blank or taken.</summary>
    public string? BeginRegistration(string login, string password)
    {
        lock (_sync)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password) || _users.Any(u => u.Login == login))
            {
                return null;
            }

            var regId = Guid.NewGuid().ToString("N");
            _registrations[regId] = new Registration(login, password);
            return regId;
        }
    }

    public string? NewRegistrationCode(string regId)
    {
        lock (_sync)
        {
            if (!_registrations.TryGetValue(regId, out var registration))
            {
                return null;
            }

            registration.Code = NewCode();
            return registration.Code;
        }
    }

    /// <summary>Adds the user once the code that was sent comes back; a login taken meanwhile fails.</summary>
    public AdvUser? ConfirmRegistration(string regId, string code)
    {
        lock (_sync)
        {
            if (!_registrations.TryGetValue(regId, out var registration)
                || registration.Code is null
                || registration.Code != code.Trim()
                || _users.Any(u => u.Login == registration.Login))
            {
                return null;
            }

            _registrations.Remove(regId);
            return AddUser(registration.Login, registration.Password, 0);
        }
    }

    public ScGetAgentsForFuelRequestRsp GetAgents(AdvUser user)
    {
        lock (_sync)
        {
            var rsp = new ScGetAgentsForFuelRequestRsp();
            rsp.Agents.AddRange(_users.Where(u => u != user).Select(u => new AgentInfo { Id = u.Id, Name = u.Login }));
            return rsp;
        }
    }

    public ScGetFuelRequestsRsp GetRequests(AdvUser user)
    {
        lock (_sync)
        {
            return new ScGetFuelRequestsRsp { Frs = { user.Requests } };
        }
    }

    /// <summary>Moves the fuel to a known agent; gives the agent too, whose fuel changed as well.</summary>
    public (ScCreateFuelRequestRsp Response, AdvUser? Agent) CreateRequest(AdvUser user, CsCreateFuelRequest request)
    {
        lock (_sync)
        {
            var agent = _users.FirstOrDefault(u => u.Id == request.AgentId && u != user);
            if (agent is null || request.Fuel <= 0 || request.Fuel > user.Fuel)
            {
                return (new ScCreateFuelRequestRsp { Success = false }, null);
            }

            var code = NewCode();
            var created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            user.Fuel -= request.Fuel;
            agent.Fuel += request.Fuel;
            user.Requests.Add(new FuelRequestInfo { Code = code, Agent = agent.Login, Created = created, State = "done", Fuel = request.Fuel });
            agent.Requests.Add(new FuelRequestInfo { Code = code, Agent = user.Login, Created = created, State = "done", Fuel = request.Fuel });
            return (new ScCreateFuelRequestRsp { Success = true, Code = code }, agent);
        }
    }

    public ScChangeTrainerPrefsRsp ChangeTrainerMode(AdvUser user, TrainerMode mode)
    {
        lock (_sync)
        {
            if (user.Mode == mode)
            {
                return new ScChangeTrainerPrefsRsp { Success = false, Error = string.Empty };
            }

            user.Mode = mode;
            return new ScChangeTrainerPrefsRsp { Success = true };
        }
    }

    public ScActivateCouponRsp ActivateCoupon(AdvUser user, string code)
    {
        lock (_sync)
        {
            code = code.Trim();
            if (!_coupons.TryGetValue(code, out var fuel) || !_usedCoupons.Add(code))
            {
                return new ScActivateCouponRsp { Success = false, Code = code };
            }

            user.Fuel += fuel;
            user.Coupons.Add(new CouponInfo { Activated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Code = code, Fuel = fuel });
            return new ScActivateCouponRsp { Success = true, Code = code };
        }
    }

    public ScGetActivatedCouponsRsp GetCoupons(AdvUser user)
    {
        lock (_sync)
        {
            return new ScGetActivatedCouponsRsp { Coupons = { user.Coupons } };
        }
    }

    public SubDataBalance GetBalance(AdvUser user)
    {
        lock (_sync)
        {
            return new SubDataBalance { Fuel = user.Fuel, Low = user.Fuel < 10 };
        }
    }

    private AdvUser AddUser(string login, string password, long fuel)
    {
        var user = new AdvUser { Id = _users.Count + 1, Login = login, Password = password, Fuel = fuel };
        _users.Add(user);
        return user;
    }

    private static string NewToken(Dictionary<string, AdvUser> tokens, AdvUser user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        tokens[token] = user;
        return token;
    }

    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    private sealed class Registration(string login, string password)
    {
        public string Login { get; } = login;

        public string Password { get; } = password;

        public string? Code { get; set; }
    }

    private sealed record Seed(List<SeedUser> Users, List<SeedCoupon> Coupons);

    private sealed record SeedUser(string Login, string Password, long Fuel);

    private sealed record SeedCoupon(string Code, int Fuel);
}
