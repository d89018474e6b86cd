/*
 * Maps the domain types to database tables through Entity Framework Core. OnModelCreating gives
 * each entity its table name, column lengths, required columns, indexes and foreign keys, and
 * marks some properties as not stored. The delete rules make a purchase or sale take its lines
 * (and, for a sale, its instalments) with it, while a product, client or supplier that is still
 * referenced cannot be deleted. ConfigureConventions converts every decimal property in the model
 * with ConvertisseurCentimes.
 */
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Donnees;

public class GestionDbContext : DbContext
{
    /// <summary>
    /// The context has no OnConfiguring, so the database provider and connection come only from the
    /// options passed in here.
    /// </summary>
    public GestionDbContext(DbContextOptions<GestionDbContext> options) : base(options) { }

    /// <summary>
    /// Each set is an expression-bodied property that calls Set&lt;T&gt;() on every access, so none
    /// of them is ever null.
    /// </summary>
    public DbSet<Utilisateur> Utilisateurs => Set<Utilisateur>();
    public DbSet<Connexion> Connexions => Set<Connexion>();
    public DbSet<Parametre> Parametres => Set<Parametre>();
    public DbSet<Produit> Produits => Set<Produit>();
    public DbSet<CodeBarre> CodesBarres => Set<CodeBarre>();
    public DbSet<Client> Clients => Set<Client>();
    public DbSet<Fournisseur> Fournisseurs => Set<Fournisseur>();
    public DbSet<Achat> Achats => Set<Achat>();
    public DbSet<LigneAchat> LignesAchat => Set<LigneAchat>();
    public DbSet<MouvementStock> Mouvements => Set<MouvementStock>();
    public DbSet<Vente> Ventes => Set<Vente>();
    public DbSet<LigneVente> LignesVente => Set<LigneVente>();
    public DbSet<Paiement> Paiements => Set<Paiement>();
    public DbSet<BaremeFacilite> Bareme => Set<BaremeFacilite>();
    public DbSet<Echeance> Echeances => Set<Echeance>();
    public DbSet<ImportPostal> ImportsPostaux => Set<ImportPostal>();
    public DbSet<ImportPostalLigne> ImportsPostauxLignes => Set<ImportPostalLigne>();

    /// <summary>
    /// Any property or relationship not configured below keeps Entity Framework's default
    /// conventions for its type and name.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Utilisateur>(e =>
        {
            e.ToTable("utilisateurs");
            e.Property(u => u.Nom).HasMaxLength(150).IsRequired();
            e.Property(u => u.Email).HasMaxLength(150).IsRequired();
            // A second user with an email that is already taken is rejected by the database when
            // changes are saved.
            e.HasIndex(u => u.Email).IsUnique();
            e.Property(u => u.MotDePasse).HasMaxLength(255).IsRequired();
            e.Property(u => u.CodeReinit).HasMaxLength(100);
            e.Property(u => u.Role).HasMaxLength(20).IsRequired();
            e.Property(u => u.Langue).HasMaxLength(2).IsRequired();
            // Ignored properties get no column, so they are not saved and cannot be translated
            // inside LINQ queries sent to the database.
            e.Ignore(u => u.EstAdmin);
            e.Ignore(u => u.ListePermissions);
        });

        b.Entity<Connexion>(e =>
        {
            e.ToTable("connexions");
            e.Property(c => c.Email).HasMaxLength(150).IsRequired();
            e.Property(c => c.Poste).HasMaxLength(100);
            e.Property(c => c.Motif).HasMaxLength(20).IsRequired();
            // The composite index serves lookups that filter on one email and then sort or range
            // on CreeLe. The index on CreeLe alone serves queries by date only.
            e.HasIndex(c => new { c.Email, c.CreeLe });
            e.HasIndex(c => c.CreeLe);
        });

        b.Entity<Parametre>(e =>
        {
            e.ToTable("parametres");
            // Cle replaces the default Id key, so each setting is found by its text key and each
            // key can exist only once.
            e.HasKey(p => p.Cle);
            e.Property(p => p.Cle).HasMaxLength(60);
        });

        b.Entity<Produit>(e =>
        {
            e.ToTable("produits");
            e.Property(p => p.Nom).HasMaxLength(150).IsRequired();
            e.Property(p => p.Reference).HasMaxLength(50).IsRequired();
            e.HasIndex(p => p.Reference).IsUnique();
            e.HasIndex(p => p.Nom);
            e.Property(p => p.Unite).HasMaxLength(20).IsRequired();
            e.Ignore(p => p.StockBas);
            // With WithOne() the barcode has no navigation back to its product. Deleting a product
            // also deletes its barcodes.
            e.HasMany(p => p.CodesBarres).WithOne().HasForeignKey(c => c.ProduitId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<CodeBarre>(e =>
        {
            e.ToTable("codes_barres");
            e.Property(c => c.Code).HasMaxLength(64).IsRequired();
            // A barcode value can belong to only one product in the whole table.
            e.HasIndex(c => c.Code).IsUnique();
        });

        b.Entity<Client>(e =>
        {
            e.ToTable("clients");
            e.Property(c => c.Nom).HasMaxLength(150).IsRequired();
            e.Property(c => c.Prenom).HasMaxLength(100);
            e.Property(c => c.NomAr).HasMaxLength(150);
            e.Property(c => c.PrenomAr).HasMaxLength(100);
            e.Property(c => c.Nin).HasMaxLength(18);
            e.Property(c => c.Telephone).HasMaxLength(30);
            e.Property(c => c.Email).HasMaxLength(150);
            e.Property(c => c.Adresse).HasMaxLength(255);
            e.Property(c => c.NumeroCcp).HasMaxLength(12);
            e.Property(c => c.CleCcp).HasMaxLength(2);
            e.Property(c => c.NumeroRib).HasMaxLength(20);
            e.HasIndex(c => c.Nom);
            e.HasIndex(c => c.NumeroCcp);
            // These properties have no columns, so filtering or sorting on them has to happen in
            // memory.
            e.Ignore(c => c.NomComplet);
            e.Ignore(c => c.NomCompletAr);
            e.Ignore(c => c.CcpAffiche);
        });

        b.Entity<Fournisseur>(e =>
        {
            e.ToTable("fournisseurs");
            e.Property(f => f.Nom).HasMaxLength(150).IsRequired();
            e.Property(f => f.Telephone).HasMaxLength(30);
            e.Property(f => f.Email).HasMaxLength(150);
            e.Property(f => f.Adresse).HasMaxLength(255);
        });

        b.Entity<Achat>(e =>
        {
            e.ToTable("achats");
            e.Property(a => a.Numero).HasMaxLength(30).IsRequired();
            e.HasIndex(a => a.Numero).IsUnique();
            e.HasIndex(a => a.DateAchat);
            // Restrict stops a supplier from being deleted while any purchase points to it. The
            // purchase lines are deleted together with their purchase.
            e.HasOne(a => a.Fournisseur).WithMany()
                .HasForeignKey(a => a.FournisseurId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(a => a.Lignes).WithOne().HasForeignKey(l => l.AchatId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<LigneAchat>(e =>
        {
            e.ToTable("achat_lignes");
            // Restrict means a product that appears on any purchase line cannot be deleted, even
            // though its barcodes would cascade.
            e.HasOne(l => l.Produit).WithMany()
                .HasForeignKey(l => l.ProduitId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(l => l.ProduitId);
        });

        b.Entity<Vente>(e =>
        {
            e.ToTable("ventes");
            e.Property(v => v.Numero).HasMaxLength(30).IsRequired();
            e.HasIndex(v => v.Numero).IsUnique();
            e.HasIndex(v => v.DateVente);
            e.Property(v => v.TypeVente).HasMaxLength(10).IsRequired();
            // A client with sales cannot be deleted.
            e.HasOne(v => v.Client).WithMany()
                .HasForeignKey(v => v.ClientId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(v => v.Lignes).WithOne().HasForeignKey(l => l.VenteId)
                .OnDelete(DeleteBehavior.Cascade);
            // Instalments go when their sale is deleted. The unique (VenteId, Numero) index on
            // Echeance allows each instalment number only once per sale.
            e.HasMany(v => v.Echeances).WithOne().HasForeignKey(x => x.VenteId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(v => v.ClientId);
            e.HasIndex(v => v.TypeVente);
            e.Property(v => v.DossierCcp).HasMaxLength(10);
            e.Property(v => v.EchecMotif).HasMaxLength(30);
            e.Property(v => v.EchecCommentaire).HasMaxLength(255);
            // EstFacilite and EnEchec are not stored, so queries must test the stored columns
            // instead.
            e.Ignore(v => v.EstFacilite);
            e.Ignore(v => v.EnEchec);
        });

        b.Entity<BaremeFacilite>(e =>
        {
            e.ToTable("bareme_facilite");
            // The unique index allows only one scale row for each number of instalments.
            e.HasIndex(x => x.NbTranches).IsUnique();
        });

        b.Entity<ImportPostal>(e =>
        {
            e.ToTable("imports_postaux");
            e.Property(i => i.NomFichier).HasMaxLength(255);
            e.HasMany(i => i.Lignes).WithOne().HasForeignKey(l => l.ImportId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<ImportPostalLigne>(e =>
        {
            e.ToTable("imports_postaux_lignes");
            e.Property(l => l.CleUnique).HasMaxLength(80);
            e.Property(l => l.Ccp).HasMaxLength(20);
            e.Property(l => l.Nom).HasMaxLength(60);
            e.Property(l => l.Reference).HasMaxLength(40);
            // A row whose CleUnique is already stored is rejected at save, so the same postal line
            // cannot be imported twice.
            e.HasIndex(l => l.CleUnique).IsUnique();
            // The relation has no navigation on either side. Deleting a payment deletes the import
            // lines that point to it, and deleting an import deletes its lines.
            e.HasOne<Paiement>().WithMany()
                .HasForeignKey(l => l.PaiementId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<Echeance>(e =>
        {
            e.ToTable("echeances");
            e.HasIndex(x => new { x.VenteId, x.Numero }).IsUnique();
            e.HasIndex(x => x.DateEcheance);
        });

        b.Entity<LigneVente>(e =>
        {
            e.ToTable("vente_lignes");
            e.HasOne(l => l.Produit).WithMany()
                .HasForeignKey(l => l.ProduitId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(l => l.ProduitId);
        });

        b.Entity<Paiement>(e =>
        {
            e.ToTable("paiements");
            e.Property(p => p.Mode).HasMaxLength(20);
            e.Property(p => p.Commentaire).HasMaxLength(255);
            e.HasOne(p => p.Client).WithMany()
                .HasForeignKey(p => p.ClientId).OnDelete(DeleteBehavior.Restrict);
            // SetNull means deleting a sale keeps its payments but clears their VenteId. Restrict
            // on ClientId still blocks deleting their client.
            e.HasOne<Vente>().WithMany()
                .HasForeignKey(p => p.VenteId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(p => p.ClientId);
            e.HasIndex(p => p.DatePaiement);
        });

        b.Entity<MouvementStock>(e =>
        {
            e.ToTable("mouvements_stock");
            e.Property(m => m.Type).HasMaxLength(20).IsRequired();
            e.Property(m => m.Reference).HasMaxLength(30);
            e.Property(m => m.Commentaire).HasMaxLength(255);
            e.HasOne(m => m.Produit).WithMany()
                .HasForeignKey(m => m.ProduitId).OnDelete(DeleteBehavior.Restrict);
            // The (ProduitId, CreeLe) index serves one product's movement history in date order.
            // CreeLe alone serves queries over all products by date.
            e.HasIndex(m => new { m.ProduitId, m.CreeLe });
            e.HasIndex(m => m.CreeLe);
        });
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // This convention covers every decimal property of every entity, so a newly added decimal
        // property gets the conversion without any setup in OnModelCreating.
        configurationBuilder.Properties<decimal>().HaveConversion<ConvertisseurCentimes>();
    }
}
