using GarvoNia.Updates.Objects;

namespace GarvoNia.PeldeLia.Updates.Configuration
{
    public class AutoMapperConfiguration
    {
        public static void Configure()
        {
            AutoMapper.Mapper.Initialize(cfg =>
            {
                // ProductName is mapped from Product. Naming the postfix keeps AutoMapper 8 from
                // searching the members of string for it, which fails on .NET Core 3 and later.
                cfg.RecognizeDestinationPostfixes("Name");
                cfg.CreateMap<ProductUpdateDetail, Update>()
                .ForMember(dest => dest.ProductName, src => src.MapFrom(p => p.Product))
                .ForMember(dest => dest.ReleaseName, src => src.MapFrom(p => p.ReleaseName))
                .ForMember(dest => dest.ReleaseNote, src => src.MapFrom(p => p.ReleaseNote))
                .ForMember(dest => dest.UpdateHash, src => src.MapFrom(p => p.PackageHash))
                .ForMember(dest => dest.UpdateUri, src => src.MapFrom(p => p.PackageUri))
                ;
            });

            AutoMapper.Mapper.AssertConfigurationIsValid();
        }
    }
}
